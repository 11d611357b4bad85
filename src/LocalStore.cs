/*
 * Persists user preferences and a rolling history of weekly usage readings as JSON files in one
 * folder. The constructor loads both files, upgrades older layout sizes, and cleans, compacts and
 * prunes the history. Add, Prune and Save then keep Settings and History in step with disk through
 * Write, which replaces each file via a temporary copy. Every time check goes through the injected
 * clock, so a caller can fix the current time.
 */
namespace Galrazo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Microsoft.Win32;

    public sealed class HistoryPoint { public long At { get; set; } public long Reset { get; set; } public double Used { get; set; } public string Account { get; set; } }
    public sealed class Preferences {
        public bool Mini { get; set; } public bool Fahrenheit { get; set; } public bool AlwaysOnTop { get; set; } public bool LightTheme { get; set; }
        public bool Motion { get; set; }
        public double Left { get; set; } public double Top { get; set; }
        public int LayoutVersion { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Preferences() { Motion = false; Left=-1; Top=-1; Width=448; Height=560; }
    }
    public sealed class LocalStore
    {
        public const int MaxHistory=4096;
        public const int RetentionDays=14;
        public readonly string Folder; public Preferences Settings; public List<HistoryPoint> History;
        readonly Func<DateTimeOffset> clock;
        public LocalStore(string folder,Func<DateTimeOffset> timeSource=null)
        {
            clock=timeSource ?? delegate() { return DateTimeOffset.UtcNow; };
            Folder=folder; Directory.CreateDirectory(folder); Settings=Read<Preferences>("settings.json") ?? new Preferences();
            // The upgrades run in order, so a file at version 0 passes all three. It becomes
            // 400x430, then width max(448,400)=448 with height 448*454/400≈508.5, then height
            // 448*500/400=560.
            if (Settings.LayoutVersion < 2) { Settings.Width = 400; Settings.Height = 430; Settings.Motion = false; Settings.LayoutVersion=2; }
            if (Settings.LayoutVersion < 3) { Settings.Width = Math.Max(448,Settings.Width); Settings.Height = Settings.Width*454.0/400; Settings.LayoutVersion = 3; }
            if (Settings.LayoutVersion < 4) { Settings.Height = Settings.Width*500.0/400; Settings.LayoutVersion = 4; }
            long loadTime=clock().ToUnixTimeSeconds(); long cutoff=loadTime-RetentionDays*86400L;
            // Keeps only points from the last 14 days up to 300 seconds ahead, with a positive
            // reset, an account and a finite usage from 0 to 100, sorted by time. The cleaned list
            // is written back only if history.json already existed.
            History=(Read<List<HistoryPoint>>("history.json") ?? new List<HistoryPoint>()).Where(p => p!=null && p.At>=cutoff && p.At<=loadTime+300 && p.Reset>0 && !double.IsNaN(p.Used) && !double.IsInfinity(p.Used) && p.Used>=0 && p.Used<=100 && !string.IsNullOrEmpty(p.Account)).OrderBy(p=>p.At).ToList(); Compact(); if (File.Exists(Path.Combine(Folder,"history.json"))) Write("history.json",History); Prune();
        }
        /// <summary>
        /// Any exception, including the FileNotFoundException from Length on a missing file, yields
        /// null. Files over 4 MiB for history, or over 64 KiB otherwise, are refused before
        /// decoding.
        /// </summary>
        T Read<T>(string file) where T:class { try { string path=Path.Combine(Folder,file); return new FileInfo(path).Length>(file=="history.json"?4*1024*1024:64*1024)?null:Json.Decode<T>(File.ReadAllText(path)); } catch { return null; } }
        public void Write(string file,object value)
        {
            string path=Path.Combine(Folder,file), temp=path+".tmp";
            try
            {
                File.WriteAllText(temp,Json.Encode(value),Encoding.UTF8);
                // Writing a temporary file first means a failed write leaves the previous file in
                // place. Errors are swallowed, and the temporary file is removed in finally.
                if (File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
            }
            catch { }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }
        public void Save() { Write("settings.json",Settings); }
        public void Prune()
        {
            DateTimeOffset now=clock(); var cutoff=now.ToUnixTimeSeconds()-RetentionDays*86400L; var future=now.ToUnixTimeSeconds()+300;
            if (History.RemoveAll(p=>p.At<cutoff || p.At>future)>0) Write("history.json",History);
            foreach(var name in new []{"settings.json.tmp","history.json.tmp"}) try { string partial=Path.Combine(Folder,name); if(File.Exists(partial)) File.Delete(partial); } catch {}
            // Deletes last-error.txt in Folder's parent directory once its last write is more than
            // 14 days old.
            try { string log=Path.Combine(Path.GetDirectoryName(Folder),"last-error.txt"); if(File.Exists(log) && File.GetLastWriteTimeUtc(log)<clock().UtcDateTime.AddDays(-14)) File.Delete(log); } catch {}
        }
        void Compact()
        {
            if (History.Count<=MaxHistory) return;
            var kept=new List<HistoryPoint>();
            foreach (var account in History.GroupBy(p => new { p.Account, p.Reset }))
            {
                HistoryPoint first=null,last=null;
                foreach (var point in account.OrderBy(p=>p.At))
                {
                    // A run closes when the next reading falls into another 600-second bucket or
                    // usage drops by more than 0.001. Only the first and last point of each run
                    // are kept, so readings at 0, 120 and 590 seconds keep 0 and 590.
                    if (last!=null && (point.At/600!=last.At/600 || point.Used+0.001<last.Used)) { kept.Add(first); if (!object.ReferenceEquals(first,last)) kept.Add(last); first=null; }
                    if (first==null) first=point;
                    last=point;
                }
                if (first!=null) { kept.Add(first); if (!object.ReferenceEquals(first,last)) kept.Add(last); }
            }
            History=kept.OrderBy(p=>p.At).ToList();
            if (History.Count>MaxHistory) History.RemoveRange(0,History.Count-MaxHistory);
        }
        public void Add(UsageSnapshot s)
        {
            long now=clock().ToUnixTimeSeconds(); Prune(); var last=History.LastOrDefault(p=>p.Account==s.AccountKey && p.Reset==s.Weekly.Reset);
            // Skips a reading that matches, within 0.001, the latest point for this account and
            // reset when that point is under 600 seconds old.
            if (last!=null && now-last.At<600 && Math.Abs(last.Used-s.Weekly.Used)<0.001) return;
            History.Add(new HistoryPoint { At=now, Reset=s.Weekly.Reset, Used=s.Weekly.Used, Account=s.AccountKey }); Compact(); Write("history.json",History);
        }
        public List<HistoryPoint> Current(UsageSnapshot s)
        {
            var all=s==null ? new List<HistoryPoint>() : History.Where(p=>p.Account==s.AccountKey && p.Reset==s.Weekly.Reset && p.At>=s.Weekly.Reset-604800 && p.At<=s.Weekly.Reset).OrderBy(p=>p.At).ToList();
            // Returns only the points after the last drop in usage, so a series 40, 45, 5, 8
            // yields 5 and 8.
            int start=0; for (int i=1;i<all.Count;i++) if (all[i].Used+0.001<all[i-1].Used) start=i; return all.Skip(start).ToList();
        }
    }
}
