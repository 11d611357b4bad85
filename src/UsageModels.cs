/*
 * Turns decoded usage and token-activity responses into typed snapshots. UsageSnapshot.Parse takes
 * the weekly allowance from the preferred limit entry, collects the other windows that parse, and
 * summarises reset credits. Quota.Parse validates each window. TokenActivity.Parse reads lifetime,
 * peak and most recent daily token counts.
 */
namespace Galrazo
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public sealed class Quota
    {
        public double Used; public long Reset; public int Minutes; public string Label;
        public static Quota Parse(object value, string label)
        {
            var o = Json.Obj(value);
            // Returns null unless usedPercent and resetsAt are present, usage is finite and the
            // window length is positive. Usage is then clamped to 0..100, so 130 becomes 100.
            if (o == null || Json.Get(o, "usedPercent") == null || Json.Get(o, "resetsAt") == null) return null;
            double used = Json.Num(o,"usedPercent",double.NaN); int minutes=(int)Json.Num(o,"windowDurationMins");
            if (double.IsNaN(used) || double.IsInfinity(used) || minutes <= 0) return null;
            return new Quota { Used=Math.Max(0,Math.Min(100,used)), Reset=(long)Json.Num(o,"resetsAt"), Minutes=minutes, Label=label };
        }
    }
    public sealed class MissingWeeklyQuota : InvalidOperationException { public MissingWeeklyQuota() : base("This account is not reporting a weekly Codex allowance. Other billing may still permit usage.") {} }
    public sealed class UsageSnapshot
    {
        public Quota Weekly;
        public List<Quota> Others = new List<Quota>();
        public int? Resets;
        public long? ResetExpiry;
        public DateTime Updated;
        public string AccountKey;
        public static UsageSnapshot Parse(Dictionary<string,object> data, string accountKey)
        {
            var limits = Json.Obj(Json.Get(data,"rateLimitsByLimitId"));
            var codex = limits != null ? Json.Obj(Json.Get(limits,"codex")) : null;
            // The keyed entry is preferred, and the plain rateLimits object is the fallback. If
            // neither exists, both Quota.Parse calls receive null and the weekly check below
            // throws.
            if (codex == null) codex = Json.Obj(Json.Get(data,"rateLimits"));
            var all = new[] { Quota.Parse(Json.Get(codex,"primary"),"Codex"), Quota.Parse(Json.Get(codex,"secondary"),"Codex") }.Where(x=>x!=null).ToList();
            // The weekly window is the first one lasting 10080 minutes, which is seven days.
            var weekly = all.FirstOrDefault(x=>x.Minutes==10080);
            if (weekly == null) throw new MissingWeeklyQuota();
            var result = new UsageSnapshot { Weekly=weekly, Updated=DateTime.UtcNow, AccountKey=accountKey };
            result.Others.AddRange(all.Where(x=>!object.ReferenceEquals(x,weekly)));
            // Every other limit entry adds its primary and secondary windows. They are labelled by
            // limitName or, when that is empty, by the entry's key.
            if (limits != null) foreach (var pair in limits)
            {
                if (pair.Key == "codex") continue;
                var other=Json.Obj(pair.Value); string display=Json.Str(other,"limitName","");
                if (string.IsNullOrEmpty(display)) display=pair.Key;
                foreach (var which in new []{"primary","secondary"})
                {
                    var q=Quota.Parse(Json.Get(other,which),display);
                    if (q!=null) result.Others.Add(q);
                }
            }
            var resets=Json.Obj(Json.Get(data,"rateLimitResetCredits"));
            // Resets is set only when availableCount is present, so null means not reported rather
            // than zero.
            if (Json.Get(resets,"availableCount") != null) result.Resets=(int)Json.Num(resets,"availableCount");
            var credits = Json.Get(resets,"credits") as System.Collections.IEnumerable;
            // ResetExpiry ends up as the earliest expiresAt among credits whose status is
            // available and whose expiry is still in the future.
            if (credits != null) foreach (var item in credits)
            {
                var credit=Json.Obj(item); var expires=Json.Get(credit,"expiresAt");
                if (expires==null || Json.Str(credit,"status","")!="available") continue;
                long value=Convert.ToInt64(expires); if (value <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) continue;
                if (result.ResetExpiry == null || value < result.ResetExpiry) result.ResetExpiry=value;
            }
            return result;
        }
    }
    public sealed class TokenActivity
    {
        public long? Lifetime, PeakDaily, LatestTokens;
        public DateTime? LatestDay;
        static long? Count(Dictionary<string,object> obj,string key)
        {
            object value=Json.Get(obj,key); long result;
            // Missing, non-integer and negative values all become null.
            return value==null || !long.TryParse(Convert.ToString(value),out result) || result<0 ? default(long?) : result;
        }
        public static TokenActivity Parse(Dictionary<string,object> data)
        {
            var summary=Json.Obj(Json.Get(data,"summary"));
            var result=new TokenActivity{ Lifetime=Count(summary,"lifetimeTokens"), PeakDaily=Count(summary,"peakDailyTokens") };
            var buckets=Json.Get(data,"dailyUsageBuckets") as System.Collections.IEnumerable;
            if (buckets!=null) foreach (var item in buckets)
            {
                var bucket=Json.Obj(item); long? tokens=Count(bucket,"tokens"); DateTime day;
                // Keeps the bucket with the latest valid yyyy-MM-dd start date and a usable count.
                // On equal dates the first bucket seen wins.
                if (tokens!=null && DateTime.TryParseExact(Json.Str(bucket,"startDate",""),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out day) && (result.LatestDay==null || day>result.LatestDay.Value)) { result.LatestDay=day; result.LatestTokens=tokens; }
            }
            return result;
        }
    }
}
