/*
 * Keeps per-camera feature settings, a patrol sweep and motion/police alerts for the mod's
 * security cameras. Feat_Tick drives the runtime side. A slow interval refreshes the cached night
 * flag, applies saved settings to cameras that lack them and counts active patrols; patrol motion
 * then runs every frame while that count is above zero; detection runs on its own interval and
 * raises events. Feat_OnLoad fills _featMap from a pipe-delimited text file and pushes records
 * onto cameras, and Feat_OnSave writes them back. _featSeenKeys marks keys matched to a camera
 * this session, so saving drops records of cameras that went away but keeps records for cameras
 * never loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using MelonLoader;
using MelonLoader.Utils;
using NPlayer = Il2CppScheduleOne.PlayerScripts.Player;
using NNpc = Il2CppScheduleOne.NPCs.NPC;
using NNpcManager = Il2CppScheduleOne.NPCs.NPCManager;
using NGameTime = Il2CppScheduleOne.GameTime.TimeManager;
using NPolice = Il2CppScheduleOne.Police.PoliceOfficer;
using NNotifications = Il2CppScheduleOne.UI.NotificationsManager;

namespace NetEye;

public sealed partial class NetEyeMod : MelonMod
{
    /// <summary>
    /// Uses MelonLoader's user-data directory. If that throws or is empty, it falls back to a
    /// "UserData" folder beside the game's data folder, then appends the photo subfolder.
    /// </summary>
    internal static string PhotoDir()
    {
        string userData;
        try { userData = MelonEnvironment.UserDataDirectory ?? ""; } catch { userData = ""; }
        if (string.IsNullOrEmpty(userData))
        {
            userData = Path.Combine(Directory.GetParent(Application.dataPath)?.FullName ?? Application.dataPath, "UserData");
        }
        return Path.Combine(userData, "NetEye Save Photo");
    }
    internal void MarkEventsSeen() => UnseenEvents = 0;
    /// <summary>
    /// Turns pipes, tabs and line breaks into spaces because they would split a field or a record
    /// in the features file, then trims and caps the result at 24 characters. For example, "
    /// a|b\n" becomes "a b".
    /// </summary>
    internal static string CleanGroup(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        string t = s.Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        if (t.Length > 24) t = t.Substring(0, 24).Trim();
        return t;
    }
    /// <summary>
    /// Each stage has its own try block, so a failing slow tick cannot stop patrol or detection.
    /// The timers use unscaled time, so they keep their pace when the game's time scale changes.
    /// </summary>
    internal void Feat_Tick()
    {
        float now = Time.unscaledTime;
        try
        {
            // The next deadline is set before the work runs, so a stage that throws waits a full
            // interval before it tries again.
            if (now >= _featNextSlow)
            {
                _featNextSlow = now + FEAT_SLOW_INTERVAL;
                Feat_SlowTick();
            }
        }
        catch (Exception e) { if (_dbg) MelonLogger.Warning(LP + "[Feat] slow tick: " + e.Message); }
        // _featPatrolCount is only recomputed by the slow tick, so a newly enabled patrol may
        // start up to one slow interval late.
        if (_featPatrolCount > 0)
        {
            try { Feat_PatrolFrame(); }
            catch (Exception e) { if (_dbg) MelonLogger.Warning(LP + "[Feat] patrol: " + e.Message); }
        }
        if (now >= _featNextDetect)
        {
            _featNextDetect = now + FEAT_DETECT_INTERVAL;
            try { Feat_DetectTick(now); }
            catch (Exception e) { if (_dbg) MelonLogger.Warning(LP + "[Feat] detect: " + e.Message); }
        }
    }
    /// <summary>
    /// Both collections are cleared even when there is no save directory, so settings from a
    /// previous save never carry over.
    /// </summary>
    internal void Feat_OnLoad(string? saveDir)
    {
        _featMap.Clear();
        _featSeenKeys.Clear();
        if (string.IsNullOrEmpty(saveDir)) return;
        string path = Path.Combine(saveDir, FEAT_FILE);
        int parsed = 0, skipped = 0;
        try
        {
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    // When two lines share a key, the later line wins. Blank lines and "#"
                    // comments are not counted as skipped.
                    if (TryParseFeatLine(lines[i], out string key, out FeatRec rec))
                    {
                        _featMap[key] = rec;
                        parsed++;
                    }
                    else if (!string.IsNullOrWhiteSpace(lines[i]) && !lines[i].TrimStart().StartsWith("#", StringComparison.Ordinal)) skipped++;
                }
            }
        }
        catch (Exception e) { if (_dbg) MelonLoader.MelonLogger.Warning(LP + $"[Feat] load {path}: {e.Message}"); }
        // Records are applied right away to cameras that already exist. Cameras that appear later
        // get their records from Feat_SlowTick.
        int applied = 0;
        for (int i = 0; i < _cameras.Count; i++)
        {
            NetEyeCamera? c = _cameras[i];
            if (c == null) continue;
            if (Feat_ApplySaved(c)) applied++;
        }
        if (_dbg) MelonLogger.Msg(LP + $"[Feat] features.txt: {parsed} entries ({skipped} bad lines), applied to {applied} cam(s).");
    }
    internal void Feat_OnSave(string? saveDir)
    {
        if (string.IsNullOrEmpty(saveDir)) return;
        try
        {
            StringBuilder sb = new StringBuilder();
            // The header starts with "#", so TryParseFeatLine ignores it on load.
            sb.Append("# NetEye features: key|online|favorite|motion|police|nightmode|patrol|range|speed|center|category\n");
            HashSet<string> writtenKeys = new HashSet<string>();
            for (int i = 0; i < _cameras.Count; i++)
            {
                NetEyeCamera? c = _cameras[i];
                if (c == null) continue;
                // Cameras without a Root are skipped here, and Feat_ApplySaved also refuses them,
                // so their stored record stays in _featMap and is written by the second loop
                // instead.
                if (c.Root == null) continue;
                string key = CamKey(c);
                // If two cameras produce the same key, only the first one's settings are written.
                if (string.IsNullOrEmpty(key) || !writtenKeys.Add(key)) continue;
                FeatRec rec = RecFromCam(c);
                _featMap[key] = rec;
                _featSeenKeys.Add(key);
                AppendFeatLine(sb, key, rec);
            }
            // Map entries never matched to a camera this session (for example, cameras not spawned
            // yet) are kept. Entries marked seen but with no current camera, such as migrated
            // legacy keys, are dropped from the file.
            foreach (KeyValuePair<string, FeatRec> kv in _featMap)
            {
                if (writtenKeys.Contains(kv.Key) || _featSeenKeys.Contains(kv.Key)) continue;
                writtenKeys.Add(kv.Key);
                AppendFeatLine(sb, kv.Key, kv.Value);
            }
            Directory.CreateDirectory(saveDir);
            string path = Path.Combine(saveDir, FEAT_FILE);
            // The text goes to a temp file first, and then File.Replace or File.Move puts it in
            // place. An error during writing leaves the old file intact.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            if (_dbg) MelonLogger.Msg(LP + $"[Feat] saved {writtenKeys.Count} feature line(s) to {path}.");
        }
        catch (Exception e) { if (_dbg) MelonLogger.Warning(LP + "[Feat] save: " + e.Message); }
    }
    /// <summary>
    /// Clears every piece of session state. The timers are zeroed so the first Feat_Tick after a
    /// reset runs the slow and detect stages at once.
    /// </summary>
    internal void Feat_Reset()
    {
        Events.Clear();
        UnseenEvents = 0;
        _featMap.Clear();
        _featSeenKeys.Clear();
        _featPatrolCount = 0;
        _featNextDetect = 0f;
        _featNextSlow = 0f;
        _featNightKnown = false;
        _featMovPos.Clear();
        _featMovRef.Clear();
        _featCopPos.Clear();
        _featCopRef.Clear();
        try { ReleasePhotoThumbs(); } catch { }
    }
    /// <summary>
    /// NightMode 1 forces night vision on and 2 forces it off. Any other value follows the game
    /// clock, read once and then refreshed by every slow tick.
    /// </summary>
    internal bool IsNightVision(NetEyeCamera? c)
    {
        if (c == null) return false;
        if (c.NightMode == 1) return true;
        if (c.NightMode == 2) return false;
        if (!_featNightKnown)
        {
            _featNightCached = QueryIsNight();
            _featNightKnown = true;
        }
        return _featNightCached;
    }
    /// <summary>
    /// CurrentTime is in HHMM form. For example, 2130 becomes "21:30", and 2430 wraps through % 24
    /// to "00:30". An unavailable clock (-1) shows "--:--".
    /// </summary>
    internal string GameTimeText()
    {
        int t = GameTimeHHMM();
        if (t < 0) return "--:--";
        int hh = (t / 100) % 24;
        int mm = t % 100;
        return hh.ToString("00", CultureInfo.InvariantCulture) + ":" + mm.ToString("00", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only online cameras count, so a stale AlertActive on an offline camera is ignored.
    /// </summary>
    internal int ActiveAlertCount()
    {
        int n = 0;
        for (int i = 0; i < _cameras.Count; i++)
        {
            NetEyeCamera? c = _cameras[i];
            if (c != null && c.Online && c.AlertActive) n++;
        }
        return n;
    }
    /// <summary>
    /// A linear scan that recomputes CamKey for each camera and returns the first match.
    /// </summary>
    internal NetEyeCamera? FindCamByKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        for (int i = 0; i < _cameras.Count; i++)
        {
            NetEyeCamera? c = _cameras[i];
            if (c != null && CamKey(c) == key) return c;
        }
        return null;
    }
    internal int IndexOfCam(NetEyeCamera? c) => c == null ? -1 : _cameras.IndexOf(c);
    /// <summary>
    /// Returns -1 when the TimeManager is missing or throws. Callers treat a negative value as an
    /// unknown time.
    /// </summary>
    private static int GameTimeHHMM()
    {
        try
        {
            NGameTime? tm = NGameTime.Instance;
            if (tm != null) return tm.CurrentTime;
        }
        catch { }
        return -1;
    }
    private static int GameDayNum()
    {
        try
        {
            NGameTime? tm = NGameTime.Instance;
            if (tm != null) return tm.ElapsedDays;
        }
        catch { }
        return 0;
    }
    /// <summary>
    /// Night runs from 21:00 through 04:59. An unknown time (-1) counts as day.
    /// </summary>
    private static bool QueryIsNight()
    {
        int t = GameTimeHHMM();
        return t >= 0 && (t >= 2100 || t < 500);
    }
    /// <summary>
    /// The night flag is refreshed here so IsNightVision can answer from the cache every frame.
    /// </summary>
    private void Feat_SlowTick()
    {
        _featNightCached = QueryIsNight();
        _featNightKnown = true;
        int patrols = 0;
        for (int i = 0; i < _cameras.Count; i++)
        {
            NetEyeCamera? c = _cameras[i];
            if (c == null) continue;
            // Retries cameras that were not applied yet, such as ones that had no Root at load.
            // Feat_ApplySaved marks a camera applied even when it has no record, so each camera's
            // lookup succeeds at most once.
            if (!c.FeatApplied) Feat_ApplySaved(c);
            if (c.Online && c.Patrol && c.Root != null) patrols++;
            else if (!c.Patrol && c.FeatPatrolWasOn) { c.FeatPatrolWasOn = false; c.FeatPatrolLastPan = float.NaN; }
            // Feat_DetectTick skips offline cameras and cameras with both alerts off, so their
            // alert and edge flags must be reset here or they would stay set.
            if (!c.Online || (!c.MotionAlert && !c.PoliceAlert)) { c.AlertActive = false; c.FeatPrevMotion = false; c.FeatPrevPolice = false; }
        }
        _featPatrolCount = patrols;
    }
    /// <summary>
    /// Returns true only when a stored record was found and copied onto the camera.
    /// </summary>
    private bool Feat_ApplySaved(NetEyeCamera c)
    {
        if (c.Root == null) return false;
        string key = CamKey(c);
        if (string.IsNullOrEmpty(key)) return false;
        c.FeatApplied = true;
        if (!_featMap.TryGetValue(key, out FeatRec r))
        {
            // A record still stored under the camera's older key form is moved to the current key.
            // The old key is marked seen so Feat_OnSave does not write it again.
            string legacy = LegacyFeatKey(c);
            if (legacy.Length == 0 || legacy == key || !_featMap.TryGetValue(legacy, out r)) return false;
            _featMap.Remove(legacy);
            _featSeenKeys.Add(legacy);
            _featMap[key] = r;
        }
        _featSeenKeys.Add(key);
        c.Online = r.Online;
        c.Favorite = r.Favorite;
        c.MotionAlert = r.Motion;
        c.PoliceAlert = r.Police;
        c.NightMode = r.NightMode;
        c.PatrolRange = r.Range;
        c.PatrolSpeed = r.Speed;
        c.Patrol = r.Patrol;
        c.Group = r.Group ?? "";
        if (r.Patrol)
        {
            // A record without a center patrols around wherever the head points now. The phase is
            // solved from the current pan so the sweep resumes without a jump. LastPan is reset to
            // NaN so the manual-move check is skipped on the first frame.
            c.PatrolCenter = float.IsNaN(r.Center) ? c.PanDeg : r.Center;
            c.FeatPatrolWasOn = true;
            c.FeatPatrolPhase = PhaseForPan(c, c.PanDeg);
            c.FeatPatrolLastPan = float.NaN;
        }
        return true;
    }
    /// <summary>
    /// Center is stored as NaN while patrol is off, which lets AppendFeatLine leave the field out.
    /// </summary>
    private static FeatRec RecFromCam(NetEyeCamera c)
    {
        return new FeatRec
        {
            Online = c.Online,
            Favorite = c.Favorite,
            Motion = c.MotionAlert,
            Police = c.PoliceAlert,
            NightMode = c.NightMode,
            Patrol = c.Patrol,
            Range = c.PatrolRange,
            Speed = c.PatrolSpeed,
            Center = c.Patrol ? c.PatrolCenter : float.NaN,
            Group = CleanGroup(c.Group),
        };
    }
    /// <summary>
    /// Always writes nine fields. Field 10 (center) is added when a center exists or a group
    /// follows, and it is left empty in the second case so the group stays in field 11. For
    /// example: "key|1|0|1|0|2|1|60|12.5||Yard".
    /// </summary>
    private static void AppendFeatLine(StringBuilder sb, string key, FeatRec r)
    {
        CultureInfo ci = CultureInfo.InvariantCulture;
        sb.Append(key).Append('|');
        sb.Append(r.Online ? '1' : '0').Append('|');
        sb.Append(r.Favorite ? '1' : '0').Append('|');
        sb.Append(r.Motion ? '1' : '0').Append('|');
        sb.Append(r.Police ? '1' : '0').Append('|');
        sb.Append(r.NightMode.ToString(ci)).Append('|');
        sb.Append(r.Patrol ? '1' : '0').Append('|');
        // The format "0.###" with the invariant culture writes 60 as "60" and 12.5 as "12.5",
        // whatever the player's locale.
        sb.Append(r.Range.ToString("0.###", ci)).Append('|');
        sb.Append(r.Speed.ToString("0.###", ci));
        string grp = CleanGroup(r.Group);
        if (!float.IsNaN(r.Center) || grp.Length > 0) { sb.Append('|').Append(float.IsNaN(r.Center) ? "" : r.Center.ToString("0.###", ci)); }
        if (grp.Length > 0) { sb.Append('|').Append(grp); }
        sb.Append('\n');
    }
    private static bool TryParseFeatLine(string raw, out string key, out FeatRec rec)
    {
        // Accepts "1" or any casing of "true". Anything else is read as false.
        static bool ParseBool(string v) => v.Trim() == "1" || v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        key = "";
        rec = new FeatRec();
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string s = raw.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal)) return false;
        string[] f = s.Split('|');
        // Lines with fewer than nine fields are rejected. Extra trailing fields beyond field 11
        // are ignored.
        if (f.Length < 9) return false;
        key = f[0].Trim();
        if (key.Length == 0 || key.Length > 64) return false;
        CultureInfo ci = CultureInfo.InvariantCulture;
        rec.Online = ParseBool(f[1]);
        rec.Favorite = ParseBool(f[2]);
        rec.Motion = ParseBool(f[3]);
        rec.Police = ParseBool(f[4]);
        // A missing or out-of-range night mode falls back to 2 (forced off).
        if (!int.TryParse(f[5].Trim(), NumberStyles.Integer, ci, out int nm) || nm < 0 || nm > 2) nm = 2;
        rec.NightMode = nm;
        rec.Patrol = ParseBool(f[6]);
        // Unparseable or non-finite values fall back to a range of 60 and a speed of 12. Both are
        // then clamped to the same limits the patrol code uses.
        if (!float.TryParse(f[7].Trim(), NumberStyles.Float, ci, out float rg) || float.IsNaN(rg) || float.IsInfinity(rg)) rg = 60f;
        if (!float.TryParse(f[8].Trim(), NumberStyles.Float, ci, out float sp) || float.IsNaN(sp) || float.IsInfinity(sp)) sp = 12f;
        rec.Range = Mathf.Clamp(rg, 5f, UiPatrolRangeMax);
        rec.Speed = Mathf.Clamp(sp, 1f, 90f);
        // The center is set only when field 10 parses to a finite number. An empty field 10 leaves
        // the record's default center.
        if (f.Length >= 10 && float.TryParse(f[9].Trim(), NumberStyles.Float, ci, out float cg) && !float.IsNaN(cg) && !float.IsInfinity(cg)) rec.Center = cg;
        if (f.Length >= 11) rec.Group = CleanGroup(f[10]);
        return true;
    }
    /// <summary>
    /// Half of the clamped sweep width. For example, a range of 60 gives a half of 30 degrees on
    /// each side of the center.
    /// </summary>
    private static float PatrolHalf(NetEyeCamera c) => Mathf.Clamp(c.PatrolRange, 5f, UiPatrolRangeMax) * 0.5f;
    /// <summary>
    /// Inverts the patrol formula pan = center - half·cos(phase). The ratio is clamped so Acos
    /// stays defined when the head sits outside the sweep. For example, with center 0, half 30 and
    /// pan 30, the ratio is -1 and the phase is π.
    /// </summary>
    private static float PhaseForPan(NetEyeCamera c, float pan)
    {
        float half = PatrolHalf(c);
        float cos = Mathf.Clamp((c.PatrolCenter - pan) / half, -1f, 1f);
        return Mathf.Acos(cos);
    }
    private void Feat_PatrolFrame()
    {
        // The step is capped at 0.1 s so a long frame cannot throw the head far along its sweep.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        if (dt <= 0f) return;
        for (int i = 0; i < _cameras.Count; i++)
        {
            NetEyeCamera? c = _cameras[i];
            if (c == null || !c.Patrol || !c.Online || c.Root == null) continue;
            // On first activation the phase is set to π/2, where the cosine is 0, so the pan
            // starts exactly at the new center.
            if (!c.FeatPatrolWasOn)
            {
                c.FeatPatrolWasOn = true;
                c.PatrolCenter = c.PanDeg;
                c.FeatPatrolPhase = (float)(Math.PI / 2);
                c.FeatPatrolLastPan = float.NaN;
            }
            else if (!float.IsNaN(c.FeatPatrolLastPan) && Mathf.Abs(Mathf.DeltaAngle(c.FeatPatrolLastPan, c.PanDeg)) > 0.5f)
            {
                c.PatrolCenter = c.PanDeg;
                c.FeatPatrolPhase = (float)(Math.PI / 2);
            }
            float half = PatrolHalf(c);
            float speed = Mathf.Clamp(c.PatrolSpeed, 1f, 90f);
            // This ω makes the average pan speed over each half-cycle equal PatrolSpeed. For
            // example, with a range of 60 and a speed of 12, ω = π·12/60 ≈ 0.63 rad/s, so the head
            // crosses the 60° span in 5 s.
            float omega = (float)(Math.PI * speed / (2.0 * half));
            c.FeatPatrolPhase += omega * dt;
            if (c.FeatPatrolPhase > (float)(2 * Math.PI)) c.FeatPatrolPhase -= (float)(2 * Math.PI);
            float pan = c.PatrolCenter - half * Mathf.Cos(c.FeatPatrolPhase);
            c.SetPanTilt(pan, c.TiltDeg);
            // The pan is read back after SetPanTilt so the next frame's manual-move check compares
            // against the value the camera actually took.
            c.FeatPatrolLastPan = c.PanDeg;
        }
    }
    private void Feat_DetectTick(float now)
    {
        // The first pass only decides whether the NPC and police lists need rebuilding, so nothing
        // is collected when no camera needs it.
        bool needMotion = false, needPolice = false;
        for (int i = 0; i < _cameras.Count; i++)
        {
            NetEyeCamera? c = _cameras[i];
            if (c == null || !c.Online || c.Root == null) continue;
            if (c.MotionAlert) needMotion = true;
            if (c.PoliceAlert) needPolice = true;
        }
        if (!needMotion && !needPolice) return;
        if (needMotion) CollectMovers();
        if (needPolice) CollectPolice();
        for (int i = 0; i < _cameras.Count; i++)
        {
            NetEyeCamera? c = _cameras[i];
            if (c == null || !c.Online || c.Root == null) continue;
            if (!c.MotionAlert && !c.PoliceAlert) continue;
            object? moverHit = null, copHit = null;
            bool motionNow = c.MotionAlert && DetectMotion(c, out moverHit);
            bool policeNow = c.PoliceAlert && DetectPolice(c, out copHit);
            c.AlertActive = motionNow || policeNow;
            bool policeEdge = policeNow && !c.FeatPrevPolice;
            bool motionEdge = motionNow && !c.FeatPrevMotion;
            // FeatPrev flags become true only when an event is actually raised. An edge that lands
            // inside the cooldown keeps firing each tick until the cooldown passes, if the target
            // is still seen.
            if (!policeNow) c.FeatPrevPolice = false;
            if (!motionNow) c.FeatPrevMotion = false;
            bool policeRaised = false;
            if (policeEdge && (now - c.LastPoliceAlertTime) >= FEAT_ALERT_COOLDOWN)
            {
                c.LastPoliceAlertTime = now;
                c.LastAlertTime = now;
                c.FeatPrevPolice = true;
                policeRaised = true;
                RaiseEvent(c, NetEyeEventKind.Police, copHit, now);
            }
            // A motion edge in the same tick as a raised police event is marked handled without a
            // second event, so one incident produces one notification.
            if (motionEdge && policeRaised) { c.LastMotionAlertTime = now; c.FeatPrevMotion = true; }
            else if (motionEdge && (now - c.LastMotionAlertTime) >= FEAT_ALERT_COOLDOWN)
            {
                c.LastMotionAlertTime = now;
                c.LastAlertTime = now;
                c.FeatPrevMotion = true;
                // The event kind becomes Player when the first mover found is another player, and
                // Motion otherwise.
                RaiseEvent(c, moverHit is NPlayer ? NetEyeEventKind.Player : NetEyeEventKind.Motion, moverHit, now);
            }
        }
    }
    /// <summary>
    /// Fills the parallel lists _featMovPos and _featMovRef, where index i in one matches index i
    /// in the other. Each entry has its own try, so one broken NPC or player does not end the scan.
    /// </summary>
    private void CollectMovers()
    {
        _featMovPos.Clear();
        _featMovRef.Clear();
        try
        {
            Il2CppSystem.Collections.Generic.List<NNpc>? npcs = NNpcManager.NPCRegistry;
            if (npcs != null)
            {
                int n = npcs.Count;
                for (int i = 0; i < n; i++)
                {
                    NNpc? npc;
                    try { npc = npcs[i]; } catch { continue; }
                    if (npc == null) continue;
                    try
                    {
                        // NPCs inside buildings, unconscious or inactive are not treated as
                        // movers.
                        if (npc.isInBuilding) continue;
                        if (!npc.IsConscious) continue;
                        GameObject go = npc.gameObject;
                        if (go == null || !go.activeInHierarchy) continue;
                        _featMovPos.Add(npc.transform.position);
                        _featMovRef.Add(npc);
                    }
                    catch { }
                }
            }
        }
        catch { }
        try
        {
            Il2CppSystem.Collections.Generic.List<NPlayer>? pl = NPlayer.PlayerList;
            if (pl != null)
            {
                int n = pl.Count;
                for (int i = 0; i < n; i++)
                {
                    NPlayer? p;
                    try { p = pl[i]; } catch { continue; }
                    if (p == null) continue;
                    try
                    {
                        // The local player never triggers motion alerts, while every other player
                        // in the list can.
                        if (p.IsLocalPlayer) continue;
                        _featMovPos.Add(p.transform.position);
                        _featMovRef.Add(p);
                    }
                    catch { }
                }
            }
        }
        catch { }
    }
    /// <summary>
    /// Builds the parallel police lists in the same way, skipping officers inside buildings or
    /// inactive.
    /// </summary>
    private void CollectPolice()
    {
        _featCopPos.Clear();
        _featCopRef.Clear();
        try
        {
            Il2CppSystem.Collections.Generic.List<NPolice>? cops = NPolice.Officers;
            if (cops == null) return;
            int n = cops.Count;
            for (int i = 0; i < n; i++)
            {
                NPolice? cop;
                try { cop = cops[i]; } catch { continue; }
                if (cop == null) continue;
                try
                {
                    if (cop.isInBuilding) continue;
                    GameObject go = cop.gameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    _featCopPos.Add(cop.transform.position);
                    _featCopRef.Add(cop);
                }
                catch { }
            }
        }
        catch { }
    }
    /// <summary>
    /// Uses the render camera's transform, field of view and aspect. If there is none, it uses the
    /// head pivot with a 70° view and 16:9.
    /// </summary>
    private bool DetectMotion(NetEyeCamera c, out object? who)
    {
        who = null;
        if (_featMovPos.Count == 0) return false;
        Transform? head = null;
        float fov = 70f, aspect = 16f / 9f;
        try
        {
            if (c.UnityCam != null) { head = c.UnityCam.transform; fov = c.UnityCam.fieldOfView; aspect = c.UnityCam.aspect; }
            else if (c.HeadPivot != null) { head = c.HeadPivot.transform; }
        }
        catch { head = null; }
        if (head == null) return false;
        Vector3 cpos = head.position;
        Vector3 fwd = head.forward;
        float maxRange2 = FEAT_MOTION_RANGE * FEAT_MOTION_RANGE;
        float halfV = Mathf.Clamp(fov, 1f, 170f) * 0.5f * Mathf.Deg2Rad;
        // Derives the horizontal half-angle from the vertical one. For example, 70° at 16:9 gives
        // a vertical half of 35°, tan 35° × 1.78 ≈ 1.24, so about 51°. The wider of the two plus
        // the margin, capped at 89°, sets the cone.
        float fovH = Mathf.Atan(Mathf.Tan(halfV) * Mathf.Max(aspect, 0.1f));
        float cosLim = Mathf.Cos(Mathf.Min(Mathf.Max(halfV, fovH) * Mathf.Rad2Deg + FEAT_CONE_MARGIN, 89f) * Mathf.Deg2Rad);
        for (int i = 0; i < _featMovPos.Count; i++)
        {
            // Aims 1.2 units above the tracked position so the test targets the body rather than
            // the feet.
            Vector3 chest = _featMovPos[i] + new Vector3(0f, 1.2f, 0f);
            Vector3 d = chest - cpos;
            float r2 = d.sqrMagnitude;
            // Targets beyond the range are skipped, and so are targets almost exactly at the lens,
            // which would divide by near zero below.
            if (r2 > maxRange2 || r2 < 0.0001f) continue;
            // The cosine of the angle to the target is compared with the cone limit. The first
            // mover in list order that passes is reported.
            float ct = Vector3.Dot(fwd, d) / Mathf.Sqrt(r2);
            if (ct < cosLim) continue;
            who = _featMovRef[i];
            return true;
        }
        return false;
    }
    /// <summary>
    /// A pure distance test from the camera root, with no view cone, so an officer behind the
    /// camera still counts.
    /// </summary>
    private bool DetectPolice(NetEyeCamera c, out object? cop)
    {
        cop = null;
        if (_featCopPos.Count == 0) return false;
        Vector3 cpos;
        try { cpos = c.Root!.transform.position; }
        catch { return false; }
        float range2 = FEAT_POLICE_RANGE * FEAT_POLICE_RANGE;
        for (int i = 0; i < _featCopPos.Count; i++)
        {
            Vector3 d = _featCopPos[i] - cpos;
            if (d.sqrMagnitude > range2) continue;
            cop = _featCopRef[i];
            return true;
        }
        return false;
    }
    /// <summary>
    /// A player with an empty name becomes "Player". An unnamed NPC, any other object or a failed
    /// lookup yields "", which RaiseEvent replaces with generic text.
    /// </summary>
    private static string WhoName(object? who)
    {
        try
        {
            NPlayer? pl = who as NPlayer;
            if (pl != null)
            {
                string name = pl.PlayerName;
                return !string.IsNullOrEmpty(name) ? name : "Player";
            }
            NNpc? npc = who as NNpc;
            if (npc != null)
            {
                string name = npc.FullName;
                if (!string.IsNullOrEmpty(name)) return name;
            }
        }
        catch { }
        return "";
    }
    private void RaiseEvent(NetEyeCamera c, NetEyeEventKind kind, object? who, float now)
    {
        string camName = string.IsNullOrEmpty(c.Name) ? "Camera" : c.Name;
        string whoName = WhoName(who);
        string text, toast;
        switch (kind)
        {
            case NetEyeEventKind.Police:
                text = string.IsNullOrEmpty(whoName) ? "Police nearby" : "Police nearby: " + whoName;
                toast = "Police near " + camName;
                break;
            case NetEyeEventKind.Player:
                text = string.IsNullOrEmpty(whoName) ? "Player in view" : whoName + " in view";
                toast = "Motion: " + camName;
                break;
            default:
                text = string.IsNullOrEmpty(whoName) ? "Motion detected" : whoName + " in view";
                toast = "Motion: " + camName;
                break;
        }
        NetEyeEvent ev = new NetEyeEvent
        {
            Kind = kind,
            CamName = camName,
            CamKey = CamKey(c),
            Text = text,
            GameTime = GameTimeText(),
            GameDay = GameDayNum(),
            RealTime = now,
        };
        // Events are kept newest first and trimmed to FEAT_MAX_EVENTS. UnseenEvents grows until
        // MarkEventsSeen resets it.
        Events.Insert(0, ev);
        if (Events.Count > FEAT_MAX_EVENTS) Events.RemoveRange(FEAT_MAX_EVENTS, Events.Count - FEAT_MAX_EVENTS);
        UnseenEvents++;
        try
        {
            NNotifications? nm = Il2CppScheduleOne.DevUtilities.Singleton<NNotifications>.Instance;
            // A failed notification is only logged. The event stays recorded either way.
            if (nm != null) nm.SendNotification("NetEye", toast, GetNotifIcon(), 5f, true);
        }
        catch (Exception e) { if (_dbg) MelonLogger.Warning(LP + "[Feat] notification failed: " + e.Message); }
        if (_dbg) MelonLogger.Msg(LP + $"[Feat] event {kind} @ {camName}: {text} ({ev.GameTime} day {ev.GameDay}).");
    }
    /// <summary>
    /// Looks for an icon in this order: the UI brand sprite, then the cached icon, then
    /// NetEye_icon.png beside the mod assembly, then a generated one. _featNotifIconTried makes the
    /// file and generation steps run at most once.
    /// </summary>
    private Sprite GetNotifIcon()
    {
        try { if (_uiBrandSprite != null) return _uiBrandSprite; } catch { }
        if (_featNotifIcon != null) return _featNotifIcon;
        if (_featNotifIconTried) return _featNotifIcon!;
        _featNotifIconTried = true;
        try
        {
            string? dir = Path.GetDirectoryName(typeof(NetEyeMod).Assembly.Location);
            string pngPath = string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir!, "NetEye_icon.png");
            if (pngPath.Length > 0 && File.Exists(pngPath))
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (UnityEngine.ImageConversion.LoadImage(tex, File.ReadAllBytes(pngPath)))
                {
                    // DontUnloadUnusedAsset keeps the texture and sprite from being freed by
                    // Unity's unused-asset sweeps while they are cached.
                    tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _featNotifIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    _featNotifIcon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    return _featNotifIcon;
                }
                UnityEngine.Object.Destroy(tex);
            }
        }
        catch { }
        try
        {
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32 bg = new Color32(24, 30, 38, 255);
            Color32 rim = new Color32(64, 200, 170, 255);
            Color32[] px = new Color32[64 * 64];
            // 31.5 is the pixel center of a 64×64 grid. Pixels within 9 form a dot and those
            // between 18 and 24 form a ring, both drawn in the rim color over the background.
            float c = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    px[y * 64 + x] = r < 9f || (r > 18f && r < 24f) ? rim : bg;
                }
            }
            t.SetPixels32(px);
            t.Apply();
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _featNotifIcon = Sprite.Create(t, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            _featNotifIcon.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        catch { }
        return _featNotifIcon!;
    }
    /// <summary>
    /// A missing folder gives an empty list. Files whose info cannot be read are skipped.
    /// </summary>
    internal List<PhotoInfo> ListPhotos()
    {
        List<PhotoInfo> list = new List<PhotoInfo>();
        try
        {
            string dir = PhotoDir();
            if (!Directory.Exists(dir)) return list;
            string[] files = Directory.GetFiles(dir, "*.png");
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    FileInfo fi = new FileInfo(files[i]);
                    list.Add(new PhotoInfo { Path = fi.FullName, Name = Path.GetFileNameWithoutExtension(fi.Name), Time = fi.LastWriteTime });
                }
                catch { }
            }
            // The list is sorted newest first by last write time and then cut to PHOTO_MAX_LIST,
            // so only the most recent photos are kept.
            list.Sort((a, b) => b.Time.CompareTo(a.Time));
            if (list.Count > PHOTO_MAX_LIST) list.RemoveRange(PHOTO_MAX_LIST, list.Count - PHOTO_MAX_LIST);
        }
        catch (Exception e) { if (_dbg) MelonLogger.Warning(LP + "[Feat] list photos: " + e.Message); }
        return list;
    }
}
