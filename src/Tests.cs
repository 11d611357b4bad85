/*
 * Runs the program's self-checks against in-memory JSON fixtures and a scratch LocalStore folder
 * created beside the report, recording each result as a PASS or FAIL line. The lines are written
 * to reportPath at the end, and any FAIL sets the process exit code to 1 so a caller can detect
 * failure. Later checks reuse state from earlier ones: usage, store, folder and at are shared, and
 * usage.Weekly.Reset is changed and restored along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galrazo {
 public static class Tests {
  public static void Run(string reportPath) {
   // check only records the outcome, so every check runs even after a failure.
   List<string>lines=new List<string>();Action<bool,string>check=delegate(bool ok,string name){lines.Add((ok?"PASS ":"FAIL ")+name);};
   // The 10080-minute window, seven days, is deliberately the secondary entry, while the
   // 300-minute window is primary.
   var usageData=Json.Decode<Dictionary<string,object>>("{\"rateLimitsByLimitId\":{\"codex\":{\"primary\":{\"usedPercent\":30,\"windowDurationMins\":300,\"resetsAt\":1789353300},\"secondary\":{\"usedPercent\":42,\"windowDurationMins\":10080,\"resetsAt\":1789353372}}},\"rateLimitResetCredits\":{\"availableCount\":3,\"credits\":[]}}");
   var usage=UsageSnapshot.Parse(usageData,"test");
   check(usage.Weekly.Used==42,"Select weekly window even when it is secondary");
   check(usage.Others.Count==1&&usage.Others[0].Minutes==300,"Keep shorter limit separate");
   check(usage.Resets==3,"Read actual available reset count");
   check(Quota.Parse(null,"test")==null,"Missing quota is unavailable, not zero");
   // An empty document must throw rather than yield a snapshot with no weekly window.
   bool rejected=false;try{UsageSnapshot.Parse(new Dictionary<string,object>(),"test");}catch{rejected=true;}
   check(rejected,"Missing weekly window cannot masquerade as full allowance");
   // Adapter a engine 0 sums to 20+30 = 50, engine 1 has 40 and adapter b has 15, so the expected
   // result is the busiest, 50.
   var gpu=new[]{new KeyValuePair<string,double>("pid_1_luid_a_phys_0_eng_0_engtype_3d",20),new KeyValuePair<string,double>("pid_2_luid_a_phys_0_eng_0_engtype_3d",30),new KeyValuePair<string,double>("pid_3_luid_a_phys_0_eng_1_engtype_copy",40),new KeyValuePair<string,double>("pid_4_luid_b_phys_0_eng_0_engtype_3d",15)};check(GpuMonitor.Aggregate(gpu)==50,"GPU sums processes on one engine, then selects busiest engine across adapters");
   check(!GpuMonitor.Aggregate(new KeyValuePair<string,double>[0]).HasValue,"Missing GPU counters show unavailable, not zero");
   // A single sample of 120 must come back clamped to 100.
   check(GpuMonitor.Aggregate(new[]{new KeyValuePair<string,double>("pid_1_luid_a",120)})==100,"GPU percentage clamps concurrent sample noise");
   check(!new Preferences().Motion,"Continuous animation is opt-in");
   // The later-dated bucket, 123 tokens, is listed first, and the lifetime total is beyond the
   // 32-bit integer range.
   var tokenData=Json.Decode<Dictionary<string,object>>("{\"summary\":{\"lifetimeTokens\":10725806694},\"dailyUsageBuckets\":[{\"startDate\":\"2026-09-06\",\"tokens\":123},{\"startDate\":\"2026-09-04\",\"tokens\":9}]}");var tokens=TokenActivity.Parse(tokenData);
   check(tokens.Lifetime==10725806694&&tokens.LatestTokens==123,"Token counts use 64-bit values and latest service date, regardless of bucket order");
   check(!TokenActivity.Parse(new Dictionary<string,object>()).Lifetime.HasValue,"Missing token activity stays unavailable");
   // A GUID-named folder gives each run an empty store; a new LocalStore on the same folder stands
   // for a restart.
   string folder=Path.Combine(Path.GetDirectoryName(reportPath),"store-test-"+Guid.NewGuid().ToString("N"));LocalStore store=new LocalStore(folder,null);
   // Adding the same reading twice checks deduplication.
   usage.Updated=DateTime.UtcNow;store.Add(usage);store.Add(usage);
   check(store.History.Count==1,"Repeated identical readings are deduplicated");
   store.Settings.AlwaysOnTop=true;store.Save();check(new LocalStore(folder,null).Settings.AlwaysOnTop,"Preferences survive restart");store.Settings.LightTheme=true;store.Save();check(new LocalStore(folder,null).Settings.LightTheme,"Day theme survives restart");
   // The file holds a null entry, a reading with Used 999 and one stamped at second 1, all
   // expected to be dropped on reload.
   var data=new List<HistoryPoint>();data.Add(null);data.Add(new HistoryPoint{At=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),Reset=1,Used=999,Account="test"});data.Add(new HistoryPoint{At=1,Reset=1,Used=0,Account="old"});store.Write("history.json",data);
   check(new LocalStore(folder,null).History.Count==0,"Invalid and expired history records are discarded safely");
   // 4106 seeded points plus one Add must leave at most 4096.
   store.History=new List<HistoryPoint>();long at=DateTimeOffset.UtcNow.ToUnixTimeSeconds();for(int i=0;i<4106;i++)store.History.Add(new HistoryPoint{At=at-i,Reset=usage.Weekly.Reset,Used=1,Account="bounded"});store.Add(usage);check(store.History.Count<=4096,"History cannot grow beyond its storage limit");
   // A point 1296000 seconds old, fifteen days, is added to check the 1209600-second,
   // fourteen-day, retention both in memory and after reload.
   store.History.Add(new HistoryPoint{At=at-1296000,Reset=1,Used=1,Account="old"});store.Prune();
   check(store.History.All(p=>p.At>=at-1209600)&&new LocalStore(folder,null).History.All(p=>p.At>=at-1209600),"Two-week retention is enforced on disk even without a live account");
   // Overwriting settings.json with invalid text checks that loading falls back to defaults, where
   // Motion is off.
   store.Settings.Mini=true;store.Save();check(new LocalStore(folder,null).Settings.Mini,"Mini preference survives restart");File.WriteAllText(Path.Combine(folder,"settings.json"),"broken json");
   check(!new LocalStore(folder,null).Settings.Motion,"Corrupt preferences recover to safe defaults");long reset=usage.Weekly.Reset=at+86400;
   // The drop from 95 to 0 starts a new segment, so Current keeps the 0 and 2 readings of account
   // test and excludes account other; moving the reset a week ahead must then match nothing, and
   // the reset is restored before the credits fixture.
   store.History=new List<HistoryPoint>{new HistoryPoint{At=at-120,Reset=reset,Used=95,Account="test"},new HistoryPoint{At=at-60,Reset=reset,Used=0,Account="test"},new HistoryPoint{At=at,Reset=reset,Used=2,Account="test"},new HistoryPoint{At=at,Reset=reset,Used=99,Account="other"}};check(store.Current(usage).Count==2&&store.Current(usage)[0].Used==0,"Early reset or percentage correction starts a fresh graph segment without mixing accounts");usage.Weekly.Reset+=604800;check(store.Current(usage).Count==0,"Changed reset schedule selects a new history cycle");usage.Weekly.Reset=reset;var creditsFull=Json.Decode<Dictionary<string,object>>("{\"rateLimits\":{\"primary\":{\"usedPercent\":100,\"windowDurationMins\":10080,\"resetsAt\":1789353372},\"credits\":{\"hasCredits\":true,\"balance\":\"100\"}}}");check(UsageSnapshot.Parse(creditsFull,"test").Weekly.Used==100,"Extra credits do not falsely refill the included weekly percentage");
   // The scratch folder is not an installation, so Uninstaller must throw
   // InvalidOperationException.
   bool unmanaged=false;try{Installation.Uninstaller(folder);}catch(InvalidOperationException){unmanaged=true;}check(unmanaged,"Portable copies cannot launch an unrelated uninstaller");
   check(TemperatureMonitor.IsCpuSensor("/intelcpu/0/temperature/0",58)&&!TemperatureMonitor.IsCpuSensor("/lpc/temperature/0",58)&&!TemperatureMonitor.IsCpuSensor("/intelcpu/0/temperature/0",double.NaN),"Only valid CPU sensors are labeled CPU temperature");
   check(TemperatureDisplay.Convert(0,true)==32&&TemperatureDisplay.Convert(100,true)==212&&TemperatureDisplay.Convert(-40,true)==-40,"Celsius/Fahrenheit conversion matches known reference points");
   check(!new Preferences().Fahrenheit&&TemperatureDisplay.Format(45,false)=="45 °C"&&TemperatureDisplay.Format(45,true)=="113 °F","Temperature units default to Celsius and show an explicit unit");
   check(Sharing.Url=="https://galrazo.example/utility-lab/","Share destination matches the website Utility Lab route");
   // Links are unescaped before the search because LinkedIn and X carry the URL percent-encoded.
   check(new[]{"Email","WhatsApp","LinkedIn","X"}.All(service=>Uri.UnescapeDataString(Sharing.Link(service)).Contains(Sharing.Url)),"Every share composer includes the public download-page link");
   bool rejectedShare=false;try{Sharing.Link("arbitrary-command");}catch(ArgumentException){rejectedShare=true;}check(rejectedShare,"Unrecognized share destinations cannot launch commands");
   check(!Sharing.Message.Contains("128.4M") && !Sharing.Message.Contains("42%"),"Public share message is independent of displayed readings");
   // The report is written before the exit code is set, so it exists whether or not checks failed.
   File.WriteAllLines(reportPath,lines);if(lines.Any(x=>x.StartsWith("FAIL")))Environment.ExitCode=1;
  }
 }
}
