/*
 * Holds the persisted history of one world: retained encounters, daily summaries, receipt buckets
 * of accepted encounter ids per day and host epoch, and revision fingerprints. Record merges each
 * accepted id into compact ranges, and Seen answers duplicate checks from those receipts or from
 * retained encounters. Prune trims to limits while remembering the last dropped day. Validate
 * checks a loaded state for format, bounds, ordering and consistency between days, receipts,
 * encounters and revisions. Copy gives a state whose lists can change without touching the
 * original.
 */
using System;
using System.Collections.Generic;

namespace DiagnosticDamageProbe.History
{
    /// <summary>
    /// Inclusive range of encounter ids; Validate requires 0 &lt; First &lt;= Last.
    /// </summary>
    internal readonly struct ReceiptRange
    {
        internal readonly long First, Last;
        internal ReceiptRange(long first, long last) { First = first; Last = last; }
    }
    /// <summary>
    /// Id ranges for one day and epoch pair, which Record keeps sorted and merged.
    /// </summary>
    internal sealed class ReceiptBucket
    {
        internal readonly string Day; internal readonly Guid Epoch;
        internal readonly List<ReceiptRange> Ranges;
        internal ReceiptBucket(string day, Guid epoch, List<ReceiptRange> ranges) { Day = day; Epoch = epoch; Ranges = ranges; }
    }
    /// <summary>
    /// Validate requires Identity to be an N-format epoch Guid, a colon and a decimal receipt id,
    /// and Fingerprint to be 64 uppercase hex digits.
    /// </summary>
    internal sealed class RevisionReceipt
    {
        internal readonly string Identity, Day, Fingerprint;
        internal RevisionReceipt(string identity, string day, string fingerprint) { Identity = identity; Day = day; Fingerprint = fingerprint; }
    }
    internal sealed class HistoryState
    {
        internal readonly string World;
        /// <summary>
        /// The empty string means nothing has been pruned; every non-empty day key compares
        /// ordinally above it.
        /// </summary>
        internal string PrunedThroughDay = "";
        internal readonly List<HistoryEncounter> Encounters = new List<HistoryEncounter>();
        internal readonly List<DailySummary> Days = new List<DailySummary>();
        internal readonly List<ReceiptBucket> Receipts = new List<ReceiptBucket>();
        internal readonly List<RevisionReceipt> Revisions = new List<RevisionReceipt>();
        internal HistoryState(string world) { World = world; }
        internal HistoryState Copy() {
            // Buckets and their range lists are copied because Record changes ranges in place;
            // encounter, day and revision elements are shared with the original.
            var copy = new HistoryState(World) { PrunedThroughDay = PrunedThroughDay };
            copy.Encounters.AddRange(Encounters); copy.Days.AddRange(Days); copy.Revisions.AddRange(Revisions);
            foreach (var b in Receipts) copy.Receipts.Add(new ReceiptBucket(b.Day,b.Epoch,new List<ReceiptRange>(b.Ranges)));
            return copy; }
        /// <summary>
        /// The receipts are checked first, then the retained encounters; both scans are linear.
        /// </summary>
        internal bool Seen(Guid epoch, long id) {
            foreach (var b in Receipts) if(b.Epoch==epoch) foreach(var r in b.Ranges) if(id>=r.First&&id<=r.Last)return true;
            foreach (var e in Encounters) if (e.Details.HostEpoch == epoch && e.Details.EncounterId == id) return true;
            return false; }
        internal void Record(string day, Guid epoch, long id) {
            // If several buckets match, the last one wins; Validate rejects duplicate day and
            // epoch pairs, so a valid state has at most one.
            ReceiptBucket bucket=null; foreach(var b in Receipts) if(b.Day==day&&b.Epoch==epoch) bucket=b;
            if(bucket==null){bucket=new ReceiptBucket(day,epoch,new List<ReceiptRange>());Receipts.Add(bucket);}
            // The new single-id range is sorted in and merged with overlapping or adjacent ranges.
            // For example, [1-3],[5-5] plus id 4 gives [1-3],[4-4],[5-5], then [1-4], then [1-5],
            // because 5 equals 4+1.
            bucket.Ranges.Add(new ReceiptRange(id,id)); bucket.Ranges.Sort((a,b)=>a.First.CompareTo(b.First));
            var merged=new List<ReceiptRange>(bucket.Ranges.Count); foreach(var r in bucket.Ranges){ if(merged.Count==0){merged.Add(r);continue;}
                // The long.MaxValue guard keeps c.Last+1 from overflowing.
                var c=merged[merged.Count-1]; if(r.First<=c.Last || (c.Last<long.MaxValue && r.First==c.Last+1)) merged[merged.Count-1]=new ReceiptRange(c.First,Math.Max(c.Last,r.Last)); else merged.Add(r);}
            bucket.Ranges.Clear(); bucket.Ranges.AddRange(merged); }
        /// <summary>
        /// Any earlier entry for the same identity is replaced. When the list is full, index 0, the
        /// oldest insertion, is evicted.
        /// </summary>
        internal void Fingerprint(string identity,string day,string hash){Revisions.RemoveAll(r=>r.Identity==identity); if(Revisions.Count>=HistoryLimits.MaxRevisions)Revisions.RemoveAt(0); Revisions.Add(new RevisionReceipt(identity,day,hash));}
        internal void Prune(int maxEncounters,int maxDays) {
            // This is the (FinishedUtc, Identity) order that Validate requires. Removing from the
            // front drops the oldest: with maxEncounters 3 and 5 entries, the first 2 go.
            Encounters.Sort((a,b)=>{int c=a.FinishedUtc.CompareTo(b.FinishedUtc); return c==0?StringComparer.Ordinal.Compare(a.Identity,b.Identity):c;});
            if(Encounters.Count>maxEncounters)Encounters.RemoveRange(0,Encounters.Count-maxEncounters);
            Days.Sort((a,b)=>StringComparer.Ordinal.Compare(a.DayKey,b.DayKey));
            // Days are removed oldest first, and PrunedThroughDay ends as the key of the last day
            // removed.
            while(Days.Count>maxDays){PrunedThroughDay=Days[0].DayKey;Days.RemoveAt(0);}
            // Revisions dated on or before the pruned day are dropped; when nothing has been
            // pruned, no valid day compares at or below "".
            Revisions.RemoveAll(r=>StringComparer.Ordinal.Compare(r.Day,PrunedThroughDay)<=0); }
        internal void Validate() {
            ulong uid;
            // The identity must be "world-" followed by 16 hex digits (22 minus 6) with a value
            // other than zero.
            if(string.IsNullOrEmpty(World)||World.Length!=22||!World.StartsWith("world-",StringComparison.Ordinal)||!ulong.TryParse(World.Substring(6),System.Globalization.NumberStyles.AllowHexSpecifier,System.Globalization.CultureInfo.InvariantCulture,out uid)||uid==0)throw new System.IO.InvalidDataException("WorldIdentity");
            if(PrunedThroughDay!="")HistoryValidation.Day(PrunedThroughDay);
            if(Encounters.Count>HistoryLimits.MaxEncounters||Days.Count>HistoryLimits.MaxDays||Receipts.Count>HistoryLimits.MaxReceiptBuckets||Revisions.Count>HistoryLimits.MaxRevisions)throw new System.IO.InvalidDataException("HistoryStateBounds");
            var identities=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal); HistoryEncounter previousEncounter=null;
            // Encounter identities must be unique, and the list must be strictly increasing by
            // FinishedUtc and then identity, the order Prune sorts into.
            foreach(var e in Encounters){HistoryValidation.Encounter(e); if(!identities.Add(e.Identity)||(previousEncounter!=null&&(previousEncounter.FinishedUtc>e.FinishedUtc||(previousEncounter.FinishedUtc==e.FinishedUtc&&StringComparer.Ordinal.Compare(previousEncounter.Identity,e.Identity)>=0))))throw new System.IO.InvalidDataException("HistoryOrder");previousEncounter=e;}
            var summaries=new System.Collections.Generic.Dictionary<string,DailySummary>(StringComparer.Ordinal); string previousDay=null;
            // Day keys must be strictly ascending and all later than PrunedThroughDay.
            foreach(var d in Days){HistoryValidation.Daily(d); if(StringComparer.Ordinal.Compare(d.DayKey,PrunedThroughDay)<=0||(previousDay!=null&&StringComparer.Ordinal.Compare(previousDay,d.DayKey)>=0))throw new System.IO.InvalidDataException("DailyOrder"); summaries.Add(d.DayKey,d);previousDay=d.DayKey;}
            var counts=new System.Collections.Generic.Dictionary<string,long>(StringComparer.Ordinal); var buckets=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal); int range=0;
            var epochRanges=new System.Collections.Generic.Dictionary<Guid,List<ReceiptRange>>();
            // A bucket's day must either have a summary or fall on or before the pruned day. Its
            // epoch must be non-empty, its day and epoch pair unique, and it must hold between 1
            // and MaxBucketRanges ranges.
            foreach(var b in Receipts){HistoryValidation.Day(b.Day); if((!summaries.ContainsKey(b.Day)&&StringComparer.Ordinal.Compare(b.Day,PrunedThroughDay)>0)||b.Epoch==Guid.Empty||!buckets.Add(b.Day+b.Epoch.ToString("N"))||b.Ranges.Count==0||b.Ranges.Count>HistoryLimits.MaxBucketRanges)throw new System.IO.InvalidDataException("ReceiptBucket");long previous=0;
                // Ranges must be positive, ascending and neither overlapping nor adjacent, which
                // matches what Record produces. Id counts are summed per day with checked
                // arithmetic: [1-3],[5-9] counts 3+5=8, while [1-3],[4-6] is rejected as adjacent.
                foreach(var r in b.Ranges){if(r.First<=0||r.Last<r.First||r.First<=previous||(previous>0&&previous<long.MaxValue&&r.First==previous+1))throw new System.IO.InvalidDataException("ReceiptRange");previous=r.Last;long c;counts.TryGetValue(b.Day,out c);counts[b.Day]=checked(c+(r.Last-r.First+1));range++;List<ReceiptRange> ordered;if(!epochRanges.TryGetValue(b.Epoch,out ordered))epochRanges[b.Epoch]=ordered=new List<ReceiptRange>();ordered.Add(r);}}
            if(range>HistoryLimits.MaxReceiptRanges)throw new System.IO.InvalidDataException("ReceiptRangeBounds");
            // Sorting one epoch's ranges from every day ensures no encounter id is receipted under
            // two days.
            foreach(var ordered in epochRanges.Values){ordered.Sort((a,b)=>a.First.CompareTo(b.First));long last=0;foreach(var r in ordered){if(r.First<=last)throw new System.IO.InvalidDataException("DuplicateReceiptAcrossDays");last=r.Last;}}
            // Every summary day needs a bucket, and its EncounterCount must equal the number of
            // receipted ids for that day.
            foreach(var d in Days){long c;if(!counts.TryGetValue(d.DayKey,out c)||c!=d.EncounterCount)throw new System.IO.InvalidDataException("DailyReceiptCount");}
            // Each encounter after the pruned day must lie inside a range of the bucket for its
            // own day and epoch.
            foreach(var e in Encounters){if(StringComparer.Ordinal.Compare(e.DayKey,PrunedThroughDay)>0){bool found=false;foreach(var b in Receipts)if(b.Day==e.DayKey&&b.Epoch==e.Details.HostEpoch)foreach(var r in b.Ranges)if(e.Details.EncounterId>=r.First&&e.Details.EncounterId<=r.Last)found=true;if(!found)throw new System.IO.InvalidDataException("HistoryMissingReceipt");}}
            var revisionIdentities=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Each revision's day must have a summary and its identity must be unique. The
            // fingerprint must be 64 uppercase hex digits, and the identity must parse into an
            // epoch and receipt id that Seen recognises.
            foreach(var r in Revisions){HistoryValidation.Day(r.Day);if(!summaries.ContainsKey(r.Day)||!revisionIdentities.Add(r.Identity)||r.Fingerprint==null||r.Fingerprint.Length!=64)throw new System.IO.InvalidDataException("RevisionReceipt");foreach(char c in r.Fingerprint)if((c<'0'||c>'9')&&(c<'A'||c>'F'))throw new System.IO.InvalidDataException("RevisionFingerprint");var parts=r.Identity.Split(':');Guid epoch;long receipt;if(parts.Length!=2||!Guid.TryParseExact(parts[0],"N",out epoch)||!long.TryParse(parts[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out receipt)||!Seen(epoch,receipt))throw new System.IO.InvalidDataException("RevisionIdentity");
                // The receipt must also lie in a bucket for the revision's own day and epoch, not
                // just anywhere.
                bool inDay=false;foreach(var b in Receipts)if(b.Day==r.Day&&b.Epoch==epoch)foreach(var receiptRange in b.Ranges)if(receipt>=receiptRange.First&&receipt<=receiptRange.Last)inDay=true;if(!inDay)throw new System.IO.InvalidDataException("RevisionDayReceipt");}}
    }
}
