/*
 * Mutable settings record with default values, read from and written to XML by the settings store.
 */
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NumCube
{
    public sealed class AppSettings
    {
        public int BatchSize = 100000;
        public string BlacklistPath = "";
        public string LastDirectory = "";
        /// <summary>
        /// Copies every field, so changing the copy leaves this instance untouched.
        /// </summary>
        public AppSettings Clone() { return new AppSettings { BatchSize = BatchSize, BlacklistPath = BlacklistPath, LastDirectory = LastDirectory }; }
    }
}
