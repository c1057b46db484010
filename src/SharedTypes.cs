/*
 * Declares the enumerations and interfaces the rest of the program shares: option sets for
 * measurement units, sorting, scope and button styling, plus contracts for number patterns and
 * glass-style painting, with no logic or state of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;

namespace NumCube
{
    internal enum MeterUnit { Items, Bytes, Files }

    /// <summary>
    /// Each pattern pairs a generator of suffixes for a given prefix with a matcher over a whole
    /// phone string.
    /// </summary>
    internal interface INiceNumberPattern
    {
        string Id { get; }
        string Name { get; }
        string Category { get; }
        int PatternLength { get; }
        IEnumerable<string> GenerateSuffixes(string prefix7);
        bool Match(string phone);
    }

    internal enum NiceSortMode { Random, Score, Ascending, Descending }
    internal enum NiceScope { Tail4, Tail6, WholeNumber }
    internal enum SoftButtonKind { Normal, Primary, Danger }

    internal interface IGlassLayer
    {
        void PaintGlass(Graphics g, RectangleF bounds);
    }
}
