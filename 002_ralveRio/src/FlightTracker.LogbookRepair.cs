/*
 * Formats touchdown remarks from recorded landing events and merges 2 to 12 logbook flights into
 * one entry. The merge runs under the `_sync` lock and first puts the chosen flights in time
 * order. It then decodes each route polyline and hashes the source data into a revision string. A
 * preview call (`commit` false) returns the stitched route, the joins and that revision. A commit
 * call must pass the same revision back, plus `repairAnyway` when joins look doubtful. Only then
 * is the logbook backed up and the sources replaced by one repaired entry, written atomically. The
 * read helpers fall back to the rolling backup when the logbook file will not parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Newtonsoft.Json;
using DiscordRPC;
using System.Net.WebSockets;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ralveRio;

public static partial class FlightTracker
{
    private static string BuildTouchdownRemarks(IReadOnlyList<LandingEvent> landings)
    {
        // A null or empty list yields an empty remark.
        if (landings == null || landings.Count == 0) return "";
        // Wind and visibility come only from the last landing; TDZ compliance is judged over the
        // whole list.
        var fresh = landings[^1]; var p = new List<string>();
        // The direction is wrapped into 0–359, so -5.4 rounds to -5 and becomes 355, and 360
        // becomes 000. Crosswind is appended only when finite.
        if (fresh.WindDirectionDegTrue is { } _wd && fresh.WindSpeedKt is { } _ws && double.IsFinite(_wd) && double.IsFinite(_ws))
        { var w = (((int)Math.Round(_wd, MidpointRounding.AwayFromZero)) % 360 + 360) % 360; var x = $"Wind {w:000}°T/{_ws:0.#} kt"; if (fresh.CrosswindKt is { } _xw && double.IsFinite(_xw)) x += $" (XW {_xw:0.#} kt)"; p.Add(x); }
        // Visibility is rounded to whole metres, and negative values clamp to 0.
        if (fresh.VisibilityM is { } _v && double.IsFinite(_v)) p.Add($"VIS {Math.Max(0.0, Math.Round(_v,0)):0} m");
        // A null compliance result leaves the TDZ part out.
        if (GetEffectiveTouchdownZoneCompliance(landings) is { } _tdz) p.Add(_tdz ? "TDZ compliant" : "Not TDZ compliant");
        return string.Join("; ",p);
    }

    /// <summary>
    /// Returns a preview object when `commit` is false. Otherwise it returns the new id and backup
    /// file name, throwing on stale revision, unconfirmed doubtful joins or bad input.
    /// </summary>
    public static object RepairLogbookFlights(IReadOnlyList<string> ids, bool commit, string expectedRevision, bool repairAnyway=false)
    {
        lock (_sync) {
            // Duplicate ids are detected case-insensitively, so "A1" and "a1" count as one flight.
            if (ids==null || ids.Count<2||ids.Count>12||ids.Any(string.IsNullOrWhiteSpace)||ids.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=ids.Count) throw new ArgumentException("Choose between 2 and 12 distinct flights.");
            EnsureLogbookExists(); var entries=ReadLogbookEntries(); var selected=ids.Select(id=>entries.FirstOrDefault(e=>string.Equals(e.id,id,StringComparison.OrdinalIgnoreCase))??throw new ArgumentException("Flight not found: "+id)).ToList();
            // A blank or differing flight number or aircraft type does not throw; it only forces
            // the result to be marked for review.
            bool identityMismatch=selected.Any(x=>string.IsNullOrWhiteSpace(x.flightNo)||string.IsNullOrWhiteSpace(x.aircraftType)||(!string.IsNullOrWhiteSpace(selected[0].flightNo)&&NormalizeLogbookToken(x.flightNo)!=NormalizeLogbookToken(selected[0].flightNo))||(!string.IsNullOrWhiteSpace(selected[0].aircraftType)&&NormalizeLogbookToken(x.aircraftType)!=NormalizeLogbookToken(selected[0].aircraftType)));
            // Ordering compares the `date` and `outZ` strings ordinally, so chronology holds only
            // if they are sortable text; `id` breaks ties.
            var ord=selected.OrderBy(x=>x.date,StringComparer.Ordinal).ThenBy(x=>x.outZ,StringComparer.Ordinal).ThenBy(x=>x.id,StringComparer.Ordinal).ToList();
            var decoded=ord.Select(x=>DecodeRepairRoute(x)).ToList(); if(decoded.Any(x=>x.Count<2))throw new ArgumentException("Each flight needs at least two recorded route points.");
            // The SHA-256 hex covers every field the merge reads, so any edit between preview and
            // commit changes it.
            string revision=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|",ord.Select(x=>x.id+":"+x.routePolyline+":"+string.Join(",",x.routeAltFt??new List<int>())+":"+x.outZ+":"+x.inZ+":"+x.arrival+":"+JsonConvert.SerializeObject(x.landingEvents))))));
            // More than one distinct non-blank registration also forces review.
            var all=new List<(double Lat,double Lon,double Alt)>(decoded[0]); var stitches=new List<object>(); int dropped=0; var gaps=new List<int>(); var registrations=ord.Select(x=>NormalizeLogbookToken(x.registration)).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); bool review=registrations.Count>1||identityMismatch;
            // Each later segment joins at the candidate point with the lowest score. The score
            // adds distance in nm, 2 per 1000 ft of altitude change (capped at 35), up to 12 for
            // turn angle, and 28 for a drop from above 5000 ft to below 2000 ft. It also adds up
            // to 4 for skipping deep into the segment. Example: 3 nm, 4000 ft and a 90° turn at
            // c=0 gives 3+8+6 = 17. Points before the chosen one are dropped. A gap over 35 nm is
            // recorded at its junction index; that gap or a jump over 12000 ft marks the join
            // "review".
            for(int n=1;n<decoded.Count;n++){var next=decoded[n];var last=all[^1];int best=0;double bestScore=double.PositiveInfinity;double bestGap=double.PositiveInfinity;for(int c=0,limit=Math.Max(1,next.Count-2);c<=limit;c++){var d=GreatCircleDistanceNm(last.Lat,last.Lon,next[c].Lat,next[c].Lon);var profile=Math.Min(35,Math.Abs(last.Alt-next[c].Alt)/1000*2);var heading=0.0;if(all.Count>=2&&c+1<next.Count){double incoming=RepairBearing(all[^2],last);double forward=RepairBearing(next[c],next[Math.Min(next.Count-1,c+3)]);heading=Math.Abs(((incoming-forward+540)%360)-180)/180*12;}var speed=next[c].Alt<2000&&last.Alt>5000?28:0;var penalty=(c/(double)next.Count)*4;var score=d+profile+heading+speed+penalty;if(score<bestScore){bestScore=score;best=c;bestGap=d;}}dropped+=best;int junctionIndex=all.Count;if(bestGap>35)gaps.Add(junctionIndex);bool largeGap=bestGap>35||Math.Abs(last.Alt-next[best].Alt)>12000;review|=largeGap;stitches.Add(new{from=new[]{last.Lat,last.Lon},to=new[]{next[best].Lat,next[best].Lon},distanceNm=Math.Round(bestGap,1),joinAtIndex=junctionIndex,droppedRecoveryPoints=best,confidence=largeGap?"review":bestGap<5?"high":"moderate"});all.AddRange(next.Skip(best));}
            var root=ord[0];var lastEntry=ord[^1];
            string arrivalDraft=lastEntry.arrival;
            double[]? inLatLonDraft=lastEntry.inLatLon is null?null:lastEntry.inLatLon.ToArray();
            // Arrival is inferred only when the last flight has none, has landing events and has a
            // usable final segment.
            if (string.IsNullOrWhiteSpace(arrivalDraft)&&lastEntry.landingEvents!=null&&lastEntry.landingEvents.Count>0&&decoded[^1].Count>=2)
            {
                var lastSegment=decoded[^1];var routeEnd=lastSegment[^1];var finalLanding=lastEntry.landingEvents[^1].LatLon;
                // The route must end within 2 nm of the final landing, with its last two altitudes
                // within 300 ft of each other.
                if (finalLanding!=null&&finalLanding.Length>=2&&IsValidLatLong(finalLanding[0],finalLanding[1])&&GreatCircleDistanceNm(routeEnd.Lat,routeEnd.Lon,finalLanding[0],finalLanding[1])<=2&&Math.Abs(routeEnd.Alt-lastSegment[^2].Alt)<=300){
                    var inLatLon=new[]{routeEnd.Lat,routeEnd.Lon};arrivalDraft=InferArrivalFromLanding(inLatLon,lastEntry.landingEvents,2.0);
                    // The copied in-position is replaced only when inference produced an airport.
                    if(!string.IsNullOrWhiteSpace(arrivalDraft)){inLatLonDraft=inLatLon;}
                }
            }
            string inZText=lastEntry.inZ;
            // A blank in-time is filled from the final landing's UTC as HH:mm, and only when an
            // arrival can be inferred.
            if(string.IsNullOrWhiteSpace(inZText)&&!string.IsNullOrWhiteSpace(arrivalDraft)&&!string.IsNullOrWhiteSpace(InferArrivalFromLanding(inLatLonDraft,lastEntry.landingEvents,2.0))&&ParseIsoUtc(lastEntry.landingEvents?.LastOrDefault()?.Utc) is{} inUtc)inZText=inUtc.ToString("HH:mm",CultureInfo.InvariantCulture);
            var routeDiagnostics=all.Select(p=>new[]{p.Lat,p.Lon,p.Alt}).ToList();var crewRepairSegments=decoded.Select(points=>points.Select(p=>new[]{p.Lat,p.Lon,p.Alt}).ToList()).ToList();
            // Inferred arrival and time are reported only where the last source flight lacked
            // them.
            if(!commit)return new{success=true,revision,flightIds=ord.Select(x=>x.id).ToArray(),route=routeDiagnostics,original=crewRepairSegments,joins=stitches,gapIndices=gaps,excludedPoints=dropped,uncertain=review,flightNo=root.flightNo,registration=registrations.FirstOrDefault()??"",aircraftType=root.aircraftType,inferredArrival=string.IsNullOrWhiteSpace(lastEntry.arrival)?arrivalDraft:"",inferredArrivalTime=string.IsNullOrWhiteSpace(lastEntry.inZ)?inZText:""};
            if(!string.Equals(revision,expectedRevision,StringComparison.Ordinal))throw new InvalidOperationException("The flights changed since preview. Analyse again.");
            // Review is set by identity mismatch, several registrations or any large join.
            if(review&&!repairAnyway)throw new InvalidOperationException("Large or ambiguous gaps require explicit Repair Anyway confirmation.");
            // The backup name carries a millisecond UTC stamp plus six random hex characters.
            // Copying refuses to overwrite, and the backup exists before the logbook is written.
            Directory.CreateDirectory(LogbookBackupsFolder);var backup=Path.Combine(LogbookBackupsFolder,$"logbook-before-repair-{DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff",CultureInfo.InvariantCulture)}-{Guid.NewGuid().ToString("N").Substring(0,6)}.json");File.Copy(LogbookPath,backup,false);MirrorLogbookBackup(backup);
            // Non-numeric ids count as 0, so the new id is one above the highest numeric id.
            int nextId=entries.Select(x=>int.TryParse(x.id,out var v)?v:0).DefaultIfEmpty(0).Max()+1;
            // The id is zero-padded to 11 digits, so 42 becomes "00000000042". Times sum with
            // negatives clamped to 0, and landings are deduplicated by UTC plus position, keeping
            // the first.
            var repaired=new LogbookEntry{id=nextId.ToString("D11",CultureInfo.InvariantCulture),date=root.date,flightNo=root.flightNo,registration=registrations.FirstOrDefault()??"",aircraftType=root.aircraftType,departure=root.departure,arrival=arrivalDraft,outLatLon=root.outLatLon?.ToArray(),inLatLon=inLatLonDraft,outZ=root.outZ,inZ=inZText,totalTime=Math.Round(ord.Sum(x=>Math.Max(0,x.totalTime)),2),night=Math.Round(ord.Sum(x=>Math.Max(0,x.night)),2),role=root.role,engine=root.engine,captain=root.captain,otherCrew=root.otherCrew,remarks="Repair<sup>X</sup>",notes="repairSourceIds:"+string.Join(",",ord.Select(x=>x.id)),landingEvents=ord.SelectMany(x=>x.landingEvents??new List<LandingEvent>()).Where(x=>x!=null).GroupBy(x=>x.Utc+":"+string.Join(",",x.LatLon??Array.Empty<double>())).Select(g=>g.First()).ToList(),routePolyline=EncodePolyline(all.Select(p=>new FlightSample{Lat=p.Lat,Lon=p.Lon,AltFt=p.Alt}).ToList()),routeAltFt=all.Select(p=>(int)Math.Round(p.Alt)).ToList(),repairGapIndices=gaps};
            // The sources are removed and the merged entry added before a single atomic write.
            entries.RemoveAll(e=>ids.Contains(e.id,StringComparer.OrdinalIgnoreCase));entries.Add(repaired);WriteLogbookJsonAtomically(JsonConvert.SerializeObject(entries,Formatting.Indented));
            return new{success=true,repairedId=repaired.id,backup=Path.GetFileName(backup)};
        }
    }

    private static List<(double Lat,double Lon,double Alt)> DecodeRepairRoute(LogbookEntry entry)
    {
        // `Read` decodes one zigzag varint in 5-bit groups. It returns null on a character outside
        // the 64-value range, or when the string ends or exceeds 30 bits of shift before a final
        // group.
        var pts=new List<(double Lat,double Lon,double Alt)>();string encoded=entry.routePolyline??"";int offset=0;int? Read(){int shift=0,result=0;while(offset<encoded.Length&&shift<=30){int b=encoded[offset++]-63;if(b<0||b>63)return null;result|=(b&31)<<shift;if((b&32)==0)return(result&1)!=0?~(result>>1):result>>1;shift+=5;}return null;}
        // Coordinates accumulate as deltas scaled by 1e5. Altitude is taken by index from
        // `routeAltFt`, defaulting to 0 past its end. An empty polyline returns no points.
        int lat=0,lon=0;while(offset<encoded.Length){int? dl=Read(),dln=Read();if(dl==null||dln==null)throw new ArgumentException("Invalid route polyline.");lat+=dl.Value;lon+=dln.Value;double la=lat/100000.0,lo=lon/100000.0;if(!double.IsFinite(la)||!double.IsFinite(lo)||la<-90||la>90||lo<-180||lo>180)throw new ArgumentException("Invalid route coordinate.");pts.Add((la,lo,pts.Count<(entry.routeAltFt?.Count??0)?entry.routeAltFt[pts.Count]:0));}return pts;
    }
    /// <summary>
    /// Initial great-circle bearing from `a` to `b`, normalised into 0–360 degrees.
    /// </summary>
    private static double RepairBearing((double Lat,double Lon,double Alt)a,(double Lat,double Lon,double Alt)b){double s=ToRadians(a.Lat),e=ToRadians(b.Lat),d=ToRadians(b.Lon-a.Lon),y=Math.Sin(d)*Math.Cos(e),x=Math.Cos(s)*Math.Sin(e)-Math.Sin(s)*Math.Cos(e)*Math.Cos(d);return(Math.Atan2(y,x)*180/Math.PI+360)%360;}

    /// <summary>
    /// A missing file reads as an empty logbook; a failed parse triggers one recovery attempt and a
    /// second read before throwing.
    /// </summary>
    private static List<LogbookEntry> ReadLogbookEntries()
    {
        if (!File.Exists(LogbookPath))
            return new List<LogbookEntry>();
        if (TryReadLogbook(LogbookPath, out var entries) && entries != null)
            return entries;

        TryRecoverLogbook();
        if (TryReadLogbook(LogbookPath, out entries) && entries != null)
            return entries;

        throw new InvalidDataException("logbook.json is unreadable and could not be recovered from its rolling backup.");
    }

    /// <summary>
    /// Ids that do not parse as integers are skipped; an empty logbook gives 1.
    /// </summary>
    private static int GetNextLogbookId()
    {
        var entries = ReadLogbookEntries();
        var maxLogbookId = 0;

        foreach (var entry in entries)
        {
            if (!int.TryParse(entry.id, out var entryId))
                continue;

            if (entryId > maxLogbookId)
                maxLogbookId = entryId;
        }

        return maxLogbookId + 1;
    }

    /// <summary>
    /// Recovery from backup is tried before falling back to an empty JSON array.
    /// </summary>
    private static void EnsureLogbookExists()
    {
        if (File.Exists(LogbookPath))
        {
            return;
        }

        TryRecoverLogbook();
        if (!File.Exists(LogbookPath))
            WriteLogbookJsonAtomically("[]");
    }

    /// <summary>
    /// Copies the current logbook into the backup folder before an import and mirrors it. When the
    /// timestamped name already exists, a GUID suffix makes it unique.
    /// </summary>
    private static string BackupLogbookBeforeVolantaImport()
    {
        Directory.CreateDirectory(LogbookBackupsFolder);
        string utcStamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        string backupPath = Path.Combine(LogbookBackupsFolder,
            $"logbook-before-volanta-import-{utcStamp}.json");
        if (File.Exists(backupPath))
            backupPath = Path.Combine(LogbookBackupsFolder,
                $"logbook-before-volanta-import-{utcStamp}-{Guid.NewGuid():N}.json");
        File.Copy(LogbookPath, backupPath, false);
        MirrorLogbookBackup(backupPath);
        return backupPath;
    }
}
