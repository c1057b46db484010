/*
 * Stores the application's settings and daily log files under a per-user local application data
 * folder. SettingsStore reads the XML settings, falling back to defaults and logging on failure.
 * It writes them through a temporary file. AppLog appends timestamped lines to one file per day
 * and prunes old logs after each write.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace NumCube
{
    internal static class AppPaths
    {
        /// <summary>
        /// All paths are built once, at type load, from the per-user local application data folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SpeedNumCube2026");
        public static readonly string SettingsFile = Path.Combine(Root,"settings.xml");
        public static readonly string LogDirectory = Path.Combine(Root,"logs");
    }
    internal static class SettingsStore
    {
        public static AppSettings Load()
        {
            // A missing file or any read or parse error returns defaults, so callers always get a
            // usable object; errors are logged first.
            try { if (!File.Exists(AppPaths.SettingsFile)) return new AppSettings(); using (var s=File.OpenRead(AppPaths.SettingsFile)) return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(s); }
            catch (Exception error) { AppLog.Error("设置读取失败",error); return new AppSettings(); }
        }
        public static void Save(AppSettings settings)
        {
            // Writes to a temporary file first and then replaces or moves it over the real file,
            // so a failed serialization leaves the earlier settings file in place; unlike Load,
            // exceptions reach the caller.
            Directory.CreateDirectory(AppPaths.Root); var temp=AppPaths.SettingsFile+".tmp";
            using (var s=File.Create(temp)) new XmlSerializer(typeof(AppSettings)).Serialize(s,settings);
            if (File.Exists(AppPaths.SettingsFile)) File.Replace(temp,AppPaths.SettingsFile,null); else File.Move(temp,AppPaths.SettingsFile);
            AppLog.Info("设置已保存");
        }
    }
    internal static class AppLog
    {
        static readonly object Gate=new object();
        public static void Info(string message) { Write("INFO",message,null); }
        public static void Error(string message,Exception error) { Write("ERROR",message,error); }
        static void Write(string level,string message,Exception error)
        {
            // The lock serializes writes from several threads, and any exception is swallowed so
            // logging never fails the caller; the file name comes from the current date, giving
            // one file per day.
            try { lock(Gate){ Directory.CreateDirectory(AppPaths.LogDirectory); var path=Path.Combine(AppPaths.LogDirectory,DateTime.Now.ToString("yyyy-MM-dd")+".log"); var line=new StringBuilder().Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ").Append(message); if(error!=null) line.AppendLine().Append(error); File.AppendAllText(path,line.AppendLine().ToString(),new UTF8Encoding(true)); DeleteOldLogs(); } } catch { }
        }
        /// <summary>
        /// Deletes .log files last written more than 30 days ago; it runs after every write and
        /// skips any file it cannot delete.
        /// </summary>
        static void DeleteOldLogs() { foreach(var file in Directory.GetFiles(AppPaths.LogDirectory,"*.log")) if(File.GetLastWriteTime(file)<DateTime.Now.AddDays(-30)) try{File.Delete(file);}catch{} }
    }
}
