/*
 * Runs one libmpv-backed playback session inside the main form and keeps the window, the toolbar
 * strip and the embedded web page in step with it. PlayFile builds a new MpvPlayer on the video
 * panel and loads the URL. ProcessMpvEvents is called repeatedly: it drains player events and
 * moves the shared flags isFileActive, isFileLoaded and isPlaybackRestarted. It also pushes
 * progress, track lists and status messages to the web page. EndPlayback and StopPlayback clear
 * those flags and release the player. Further helpers handle borderless window chrome (fullscreen,
 * drag, resize hit-testing, keys), setting validation, the voice-device dialog and the sliding
 * toolbar strip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Localization;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Starts playback of an absolute URL. A bad URL, or one that carries user info, throws
        /// before any state changes. On failure the overlay is hidden, the web page is told when
        /// not isCommandLoad, and the exception is rethrown.
        /// </summary>
        private void PlayFile(string originalUrl,double initialSeconds, Dictionary<string, object> options = null)
        {
            // Any pending ready-wait is completed with false, and its index is bumped, before a
            // new file replaces the old one.
            if (readyCompletion != null) CancelPendingWait();
            // A load requested while the form is resizing or closing is dropped silently, with no
            // exception and no state change.
            if (isResizing || isFormClosing) return;
            Uri parsedUrl;
            if (!Uri.TryCreate(originalUrl, UriKind.Absolute, out parsedUrl) || ((parsedUrl.Scheme != StringTable.CachedString52() && parsedUrl.Scheme != StringTable.CachedString61()) || parsedUrl.UserInfo != StringTable.CachedString18())) throw new Exception(StringTable.CachedString62());
            // A start position that is NaN, infinite or negative becomes 0, so the start option
            // appended to the load command is always a finite number of seconds.
            if (Double.IsNaN(initialSeconds) || Double.IsInfinity(initialSeconds) || initialSeconds < 0) initialSeconds = 0;
            // The overlay is shown before the player is built. When isSuppressed is set, the
            // chrome stays pinned to that state and the overlay is not raised above other
            // controls.
            overlayPanel.Visible = true; PinChrome(isSuppressed); if (!isSuppressed) overlayPanel.BringToFront();
            try
            {
                // Tracks the replacement of a file that was still active, before the flags below
                // are cleared.
                if (diagnostics != null && isFileActive) diagnostics.SafeTrack(StringTable.CachedString63());
                isFileActive = false; isFileLoaded = false; isPlaybackRestarted = false;
                playbackRequest = PlaybackRequest.Create(originalUrl,options);
                // Only one player exists at a time. The old instance is disposed before a new one
                // is bound to the video panel's window handle.
                if(player!=null) player.Dispose();
                player = new MpvPlayer(videoPanel.Handle);
                player.SetProperty(StringTable.CachedString60(), volume.ToString(CultureInfo.InvariantCulture));
                // The command-line flag is checked with Array.IndexOf, so it matches only an exact
                // argument.
                if(Array.IndexOf(commandLine,StringTable.CachedString1())>=0) player.SetProperty(StringTable.CachedString64(), StringTable.CachedString65());
                // Playback rate and preferred language are applied only for command-driven loads.
                if (isCommandLoad) { player.SetProperty(StringTable.CachedString66(), playbackRate.ToString(CultureInfo.InvariantCulture)); player.SetProperty(StringTable.CachedString67(), preferredLanguage); }
                // This property is chosen from isTopmost, so it is set before the load command on
                // every play.
                player.SetProperty(StringTable.CachedString68(), isTopmost ? StringTable.CachedString70() : StringTable.CachedString69());
                if(diagnostics != null && diagnostics.Enabled)
                {
                    // Diagnostics get a GetProperty delegate and the request, so they can read
                    // player properties themselves later.
                    player.RequestLogMessages(true); diagnostics.SafeConnect(new Func<String,String>(player.GetProperty),playbackRequest,originalUrl);
                }
                // The start position is formatted with the invariant culture, so 12.5 becomes
                // "12.5" and never "12,5", and is appended to the last option string of the load
                // command.
                player.Command(new string[] { StringTable.CachedString71(), originalUrl, StringTable.CachedString72(), StringTable.CachedString73(), StringTable.CachedString74()+initialSeconds.ToString(CultureInfo.InvariantCulture) });
                player.SetProperty(StringTable.CachedString75(), StringTable.CachedString70());
                // isFileActive is set only after the load command succeeds, so an exception leaves it
                // false and the event loop ignores this file.
                isFileActive = true; AttachNativeVideo(); uiTimer.Start(); titleLabel.Text = StringTable.CachedString76();
                if (isCommandLoad) ReportStatus(StringTable.CachedString77(), StringTable.CachedString18(), StringTable.CachedString18());
            }
            catch
            {
                if (diagnostics!=null) diagnostics.SafeTrack(StringTable.CachedString78());
                // When the load fails, the overlay is hidden. Only a non-command load unpins the
                // chrome and posts a failure notice to the page; command loads leave reporting to
                // the caller, which receives the rethrown exception.
                overlayPanel.Visible = false; if (!isCommandLoad) { PinChrome(false); PostMessageToWeb(new StatusNotice<string>(StringTable.CachedString79())); }
                throw;
            }
        }
        /// <summary>
        /// Clears the session without snapshotting or reporting status. The chrome is unpinned only
        /// when isSuppressed is off.
        /// </summary>
        private void StopPlayback()
        {
            isFileActive=false; isFileLoaded=false; isPlaybackRestarted=false;
            // The player is released through InvokeSafely so the release runs on the UI thread.
            if(player!=null) InvokeSafely(new Action(ReleasePlayer));
            overlayPanel.Visible=false; if(!isSuppressed) PinChrome(false);
        }
        /// <summary>
        /// The snapshot must run while isFileActive is still true, because SnapshotPlaybackState returns
        /// early otherwise. finishedWatch keeps the earlier value for the status report.
        /// </summary>
        private void EndPlayback(bool notify)
        {
            // Bumping the wait index here makes any late end-file notification for the old file
            // miss in HandleEndFileEvent.
            CancelPendingWait();
            if(isFileActive && diagnostics!=null) diagnostics.SafeTrack(StringTable.CachedString80());
            // finishedWatch records whether a file was still active, i.e. whether the end-file
            // handler had not already finished the watch; only then is a final status sent.
            bool finishedWatch = isFileActive;
            SnapshotPlaybackState();
            isFileActive=false;
            // The player is released before the overlay is hidden and the web view is brought to
            // the front.
            if(player!=null) InvokeSafely(new Action(ReleasePlayerAfterEnd));
            overlayPanel.Visible=false;
            PinChrome(false);
            webView.BringToFront();
            if(finishedWatch && isCommandLoad) ReportStatus(StringTable.CachedString81(),StringTable.CachedString18(),StringTable.CachedString18());
            // The loaded and restarted flags are cleared only after ReportStatus, because
            // SnapshotPlaybackState inside it needs isFileLoaded.
            isFileLoaded=false; isPlaybackRestarted=false;
            if(notify) PostMessageToWeb(new StatusNotice<string>(StringTable.CachedString82()));
        }
        /// <summary>
        /// Builds one dictionary per track from the player's track-count property and indexed
        /// property names. The result is returned as object[]; RebuildTrackMenus and
        /// PublishPlaylist cast it back.
        /// </summary>
        private Object GetTrackList()
        {
            List<Object> data = new List<object>();
            // The count is read as a double and truncated. A count of 0 gives an empty array.
            int count = (int)player.GetDoubleProperty(StringTable.CachedString83());
            for(int i = 0; i < count; i++)
            {
                // k is the per-track property prefix built from the index, e.g. prefix + 2 +
                // suffix for the third track.
                String k = StringTable.CachedString84()+i+StringTable.CachedString85();
                // Holds five entries: a numeric id, three string properties read as raw strings,
                // and a flag that is true only when its property equals CachedString65.
                data.Add(new Dictionary<string,object>{
                    {StringTable.CachedString86(),(int)player.GetDoubleProperty(k+StringTable.CachedString86())},
                    {StringTable.CachedString87(),player.GetProperty(k+StringTable.CachedString87())},
                    {StringTable.CachedString88(),player.GetProperty(k+StringTable.CachedString88())},
                    {StringTable.CachedString89(),player.GetProperty(k+StringTable.CachedString89())},
                    {StringTable.CachedString90(),player.GetProperty(k+StringTable.CachedString90())==StringTable.CachedString65()}});
            }
            return data.ToArray();
        }
        /// <summary>
        /// Runs once per UI tick. It drains events, then refreshes the seek bar, the title and the
        /// web page for the active file. It also enforces the inactivity timeout.
        /// </summary>
        private void ProcessMpvEvents()
        {
            if(player != null)
            {
                // At most 100 events are handled per call, so a flood of log events cannot hold
                // the UI thread indefinitely; the rest wait for the next tick.
                for(int r = 0; r < 100; r++)
                {
                    // Event id 0 means there is nothing more to handle on this tick, so the loop
                    // exits early.
                    MpvPlayer.MpvEvent mpvEvent=player.WaitEvent(); if(mpvEvent.EventId==0) break;
                    if(diagnostics!=null && diagnostics.Enabled) {
                        if(mpvEvent.EventId==2) diagnostics.TrackLog(player.ReadEventData(mpvEvent));
                        else if(mpvEvent.EventId==7)
                        {
                            // For end-file events, the first two ints of the event data are read:
                            // the end reason at offset 0 and an error value at offset 4. Null data
                            // gives -1 and 0.
                            int code = mpvEvent.Data==IntPtr.Zero?-1 : Marshal.ReadInt32(mpvEvent.Data);
                            Int32 error = mpvEvent.Data==IntPtr.Zero?0:Marshal.ReadInt32(mpvEvent.Data,4);
                            diagnostics.SafeTrack(StringTable.CachedString91()+code,error);
                        }
                        else if(mpvEvent.EventId==8) diagnostics.SafeTrack(StringTable.CachedString92());
                        else if(mpvEvent.EventId==21) diagnostics.SafeTrack(StringTable.CachedString93());
                        else if(mpvEvent.EventId==20) diagnostics.SafeTrack(StringTable.CachedString94());
                    }
                    // A playback-restart event sets isPlaybackRestarted only while a file is
                    // active. The status logic below uses it to tell buffering from playing.
                    if(mpvEvent.EventId==21 && isFileActive) isPlaybackRestarted=true;
                    // The first file-loaded event after a play sets isFileLoaded.
                    // SnapshotPlaybackState, PublishPlaylist and ApplyVideoScaling depend on it.
                    if(mpvEvent.EventId==8 && isFileActive)
                    {
                        // The duration is captured here and also re-read on every tick below,
                        // because it can be unknown at load time.
                        isFileLoaded=true; currentDuration=player.GetDoubleProperty(StringTable.CachedString95());
                        PostMessageToWeb(new MediaInfoNotice<String,Double,Double,Double>(StringTable.CachedString96(),currentDuration,player.GetDoubleProperty(StringTable.CachedString97()),player.GetDoubleProperty(StringTable.CachedString98())));
                        // The track menus and the scaling are rebuilt only once isFileLoaded is
                        // true, because both read track or video properties.
                        RebuildTrackMenus(); ApplyVideoScaling(); PublishPlaylist();
                        LogMessage(StringTable.CachedString99()+player.GetProperty(StringTable.CachedString100()));
                    }
                    if(mpvEvent.EventId==7 && isFileActive) {
                        // Null event data is treated as reason 0.
                        Int32 code = mpvEvent.Data==IntPtr.Zero?0:Marshal.ReadInt32(mpvEvent.Data);
                        // Codes 0 and 4 finish the watch. Other end-file codes keep isFileActive set.
                        if(code==0 || code==4)
                        {
                            SnapshotPlaybackState(); isFileActive=false; overlayPanel.Visible=false;
                            // Reason 4 keeps the chrome pinned when isSuppressed is set. Reason 0
                            // always unpins it.
                            if(code!=4 || !isSuppressed) PinChrome(false);
                            // Only reason 4 reports a reason and a detail string; the detail is
                            // the error int read at offset 4 of the event data.
                            if(isCommandLoad) ReportStatus(code==4?StringTable.CachedString79():StringTable.CachedString101(),code==4?StringTable.CachedString102():StringTable.CachedString18(),code==4?StringTable.CachedString103()+Marshal.ReadInt32(mpvEvent.Data,4):StringTable.CachedString18());
                            PostMessageToWeb(new StatusNotice<string>(code==4?StringTable.CachedString79():StringTable.CachedString101()));
                            titleLabel.Text=code==4?StringTable.CachedString105():StringTable.CachedString104();
                        }
                    }
                }
                if(isFileActive)
                {
                    // Diagnostics sample properties each tick before the UI is refreshed.
                    if(diagnostics!=null) { diagnostics.SampleProperties(new Func<String,String>(player.GetProperty)); UpdateDiagnostics(); }
                    currentDuration=player.GetDoubleProperty(StringTable.CachedString95());
                    Double current = player.GetDoubleProperty(StringTable.CachedString106());
                    Boolean playing = player.GetProperty(StringTable.CachedString75())==StringTable.CachedString65();
                    // The seek bar runs from 0 to 1000 and is left alone while the user drags it.
                    // For example, 30 s of 120 s gives 250; a duration of 0 gives 0 instead of
                    // dividing by zero.
                    if(!isSeeking) seekBar.Value = currentDuration>0 ? Math.Max(0,Math.Min(1000,(Int32)(current/currentDuration*1000))) : 0;
                    pauseButton.Text = playing ? StringTable.CachedString107() : StringTable.CachedString15();
                    // Negative times are clamped to 0, because the TimeSpan formatting here is
                    // applied to a value clamped with Math.Max.
                    titleLabel.Text=TimeSpan.FromSeconds(Math.Max(0,current)).ToString(StringTable.CachedString108())+StringTable.CachedString109()+TimeSpan.FromSeconds(Math.Max(0,currentDuration)).ToString(StringTable.CachedString108());
                    PostMessageToWeb(new PlaybackProgress<String,Double,Double,Boolean,Boolean,Double,Double,Double,Object>(StringTable.CachedString110(),current,currentDuration,playing,true,player.GetDoubleProperty(StringTable.CachedString97()),player.GetDoubleProperty(StringTable.CachedString98()),player.GetDoubleProperty(StringTable.CachedString60()),GetTrackList()));
                    // The status is buffering until the file is loaded and has restarted, and
                    // while either of two player flags equals CachedString65. After that it is
                    // playing or paused.
                    if(isCommandLoad) { PublishPlaylist(); ReportStatus(!isFileLoaded || !isPlaybackRestarted || player.GetProperty(StringTable.CachedString111())==StringTable.CachedString65() || player.GetProperty(StringTable.CachedString112())==StringTable.CachedString65() ? StringTable.CachedString77() : playing?StringTable.CachedString75() : StringTable.CachedString113(),StringTable.CachedString18(),StringTable.CachedString18()); }
                    // This logs on every tick while the position lies strictly between 1 and 2
                    // seconds, and only when an activity timestamp has been set.
                    if(lastActivity!=default(DateTime) && current>1 && current<2) LogMessage(StringTable.CachedString114()+player.GetProperty(StringTable.CachedString115())+StringTable.CachedString116()+((Object[])GetTrackList()).Length);
                }
            }
            // Once lastActivity is set, more than 12 seconds without an update closes the form.
            // This check runs even when no player exists.
            if(lastActivity != default(DateTime)) {if((DateTime.UtcNow-lastActivity).TotalSeconds>12) {LogMessage(StringTable.CachedString117()); Close();}}
        }
        private void RebuildTrackMenus()
        {
            // Both menus are rebuilt from scratch. The quality menu gets its automatic entry
            // first, before any tracks.
            trackMenu.DropDownItems.Clear(); qualityMenu.DropDownItems.Clear();
            qualityMenu.DropDownItems.Add(StringTable.CachedString118(),null,new EventHandler(OnAutoTrackClick));
            Object[] tracks=GetTrackList() as Object[]; if(tracks==null) return;
            for(int i=0;i<tracks.Length;i++)
            {
                // Each menu item gets its own SettingRelay, so the click handler carries that
                // track's key and id.
                Object item=tracks[i]; SettingRelay relay=new SettingRelay(); relay.Owner=this;
                Dictionary<string,Object> d = item as Dictionary<string,Object>; if(d==null) continue;
                relay.SettingKey=Convert.ToString(d[StringTable.CachedString87()]);
                // Only tracks whose type matches one of two values get a menu entry. The first
                // value goes to trackMenu, the second to qualityMenu.
                if(relay.SettingKey == StringTable.CachedString119() || relay.SettingKey == StringTable.CachedString120())
                {
                    relay.SettingValue=Convert.ToString(d[StringTable.CachedString86()]);
                    // The label is type, separator and id, followed by the two optional string
                    // fields, each with its own separator.
                    String text=relay.SettingKey+StringTable.CachedString50()+relay.SettingValue;
                    if(d.ContainsKey(StringTable.CachedString88())) text+=StringTable.CachedString121()+d[StringTable.CachedString88()];
                    if(d.ContainsKey(StringTable.CachedString89())) text+=StringTable.CachedString121()+d[StringTable.CachedString89()];
                    (relay.SettingKey==StringTable.CachedString119()?trackMenu:qualityMenu).DropDownItems.Add(text,null,new EventHandler(relay.OnTriggered));
                }
            }
        }
        /// <summary>
        /// Works only while navigation is enabled, and clears it. ToggleFullscreen works only while
        /// navigation is disabled, so the two never act in the same state.
        /// </summary>
        private void EnterFullscreen()
        {
            if(!isNavigationEnabled) return;
            normalBounds=Bounds;
            // Restores to Normal later, whatever the window state was before.
            previousWindowState=FormWindowState.Normal;
            isNavigationEnabled=false;
            isFullscreen=true;
            Bounds=Screen.FromControl(this).Bounds;
            menuButton.Text=StringTable.CachedString122();
            ApplyWindowLayout();
            LogMessage(StringTable.CachedString123()+Bounds.Width+StringTable.CachedString124()+Bounds.Height);
        }
        /// <summary>
        /// On entering fullscreen, the bounds and window state are saved and the form covers the
        /// screen of its current monitor. On leaving, the saved bounds are applied before the saved
        /// window state.
        /// </summary>
        private void ToggleFullscreen()
        {
            if(isNavigationEnabled) return;
            WakeControls();
            if(!isFullscreen)
            {
                normalBounds=Bounds;
                previousWindowState=WindowState;
                // The window state is set to Normal before the bounds change; changing Bounds
                // while maximized does not resize the form.
                WindowState=FormWindowState.Normal;
                FormBorderStyle=FormBorderStyle.None;
                Bounds=Screen.FromControl(this).Bounds;
                isFullscreen=true;
            }
            else
            {
                FormBorderStyle=FormBorderStyle.None;
                Bounds=normalBounds;
                WindowState=previousWindowState;
                isFullscreen=false;
            }
            menuButton.Text=isFullscreen?StringTable.CachedString122():StringTable.CachedString10();
            ApplyWindowLayout();
        }
        private void ApplyWindowLayout()
        {
            // Windowed mode has an 800×500 minimum size. Fullscreen clears it so the form can
            // match any screen size.
            MinimumSize=isFullscreen?Size.Empty:new Size(800,500);
            if(isFullscreen) Bounds=Screen.FromControl(this).Bounds;
            // Resetting selectedZoomIndex to -1 discards the chosen zoom step whenever the layout
            // changes.
            selectedZoomIndex=-1;
            AttachNativeVideo();
            Padding=Padding.Empty;
            fullscreenButton.Text=isFullscreen?StringTable.CachedString125():StringTable.CachedString11();
            fullscreenButton.ToolTipText=isFullscreen?StringTable.CachedString126():StringTable.CachedString13();
            fullscreenButton.AccessibleName=fullscreenButton.ToolTipText;
            LayoutStrip();
        }
        /// <summary>
        /// Starts a system move of the borderless form. The left mouse button must be pressed once,
        /// in windowed mode and with navigation disabled; clicks on a toolbar item are excluded.
        /// </summary>
        private void BeginWindowDrag(object sender, MouseEventArgs e)
        {
            if(e.Button!=MouseButtons.Left || e.Clicks!=1 || isFullscreen || isNavigationEnabled) return;
            if(sender==topToolStrip && topToolStrip.GetItemAt(e.Location)!=null) return;
            // Mouse capture is released and then WM_NCLBUTTONDOWN with HTCAPTION is sent, so
            // Windows runs its own window-drag loop as if the caption were pressed.
            ReleaseCapture();
            SendMessage(Handle,161,new IntPtr(2),IntPtr.Zero);
        }
        /// <summary>
        /// A left click on empty title-strip space toggles fullscreen; clicks on toolbar items are
        /// left to the items.
        /// </summary>
        private void OnTitleBarClick(object sender, MouseEventArgs e)
        {
            if(e.Button!=MouseButtons.Left) return;
            if(sender==topToolStrip && topToolStrip.GetItemAt(e.Location)!=null) return;
            ToggleFullscreen();
        }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters=base.CreateParams;
                // Adds the WS_SYSMENU and WS_MINIMIZEBOX style bits to the window, which keeps the
                // system menu and minimize behaviour on a window whose border style is None.
                parameters.Style|=0xA0000;
                return parameters;
            }
        }
        protected override void WndProc(ref Message m)
        {
            // On WM_DPICHANGED, a fullscreen form is re-fitted to its screen and base handling is
            // skipped, so the size suggested by Windows is not applied.
            if(m.Msg==0x02E0)
            {
                if(isFullscreen) Bounds=Screen.FromControl(this).Bounds;
                m.Result=IntPtr.Zero;
                return;
            }
            // WM_NCHITTEST: a borderless window in Normal state gets 6-pixel resize zones along
            // its edges.
            if(m.Msg==0x0084 && !isFullscreen && !isNavigationEnabled && WindowState==FormWindowState.Normal)
            {
                long lParam=m.LParam.ToInt64();
                // The low and high words of lParam hold screen x and y. They are cast to short so
                // negative coordinates on monitors left of or above the primary screen stay
                // negative.
                Point point=PointToClient(new Point((short)(lParam&0xFFFF),(short)((lParam>>16)&0xFFFF)));
                int border=6;
                bool left=point.X<border;
                bool right=point.X>=ClientSize.Width-border;
                bool top=point.Y<border;
                bool bottom=point.Y>=ClientSize.Height-border;
                // Corners are tested before edges. For example, a point within 6 px of both the
                // top and left edges gives 13 (HTTOPLEFT), the top edge alone gives 12 (HTTOP),
                // and the interior gives 0, which falls through to normal handling.
                int hit=top?(left?13:right?14:12):bottom?(left?16:right?17:15):left?10:right?11:0;
                if(hit!=0)
                {
                    m.Result=new IntPtr(hit);
                    return;
                }
            }
            base.WndProc(ref m);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The checks run in order. Escape closes the form when navigation is enabled,
            // otherwise it ends active playback first, and only a second Escape leaves fullscreen.
            if(keyData==(Keys.Control|Keys.Q)) { Close(); return true; }
            if(keyData==Keys.Escape && isNavigationEnabled) { Close(); return true; }
            if(keyData==Keys.F11) { ToggleFullscreen(); return true; }
            if(keyData==Keys.Escape && isFileActive) { EndPlayback(true); return true; }
            if(keyData==Keys.Escape && isFullscreen) { ToggleFullscreen(); return true; }
            return base.ProcessCmdKey(ref msg,keyData);
        }
        /// <summary>
        /// A missing key or a null value returns the fallback. Other values are converted with the
        /// invariant culture.
        /// </summary>
        private static String GetStringSetting(Dictionary<string,Object> d,String k,String fallback="")
        {
            return d.ContainsKey(k) && d[k]!=null ? Convert.ToString(d[k],CultureInfo.InvariantCulture) : fallback;
        }
        private static Double GetNumberSetting(Dictionary<string,Object> d,String k,Double fallback=0)
        {
            if(!d.ContainsKey(k) || d[k]==null) return fallback;
            Double result;
            // A missing key or null value returns the fallback. A value that is present but does
            // not parse, or is NaN or infinite, throws ArgumentException naming the key.
            if(!Double.TryParse(Convert.ToString(d[k],CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out result) || Double.IsNaN(result) || Double.IsInfinity(result)) throw new ArgumentException(StringTable.CachedString127()+k);
            return result;
        }
        private static String GetUrlSetting(Dictionary<string,Object> d)
        {
            String v=GetStringSetting(d,StringTable.CachedString128(),StringTable.CachedString18());Uri u;
            // The same absolute-URL, scheme and user-info checks as PlayFile, plus a
            // 32768-character limit, so bad settings fail before a play is attempted.
            if(v.Length>32768 || !Uri.TryCreate(v,UriKind.Absolute,out u) || ((u.Scheme!=StringTable.CachedString52() && u.Scheme!=StringTable.CachedString61()) || u.UserInfo!=StringTable.CachedString18())) throw new ArgumentException(StringTable.CachedString129());
            return v;
        }
        private static String NormalizeLanguage(String language)
        {
            // Null becomes the empty-table string, then the value is trimmed and lowercased, so "
            // EN " is treated as "en".
            String value=((language??StringTable.CachedString18()).Trim()).ToLowerInvariant();
            if(value.Length>32) throw new ArgumentException(StringTable.CachedString130());
            // A two-letter code is mapped to its three-letter ISO name, so "en" becomes "eng".
            // Unknown codes and longer values pass through unchanged.
            try { return value.Length==2 ? CultureInfo.GetCultureInfo(value).ThreeLetterISOLanguageName : value; }
            catch(CultureNotFoundException) { return value; }
        }
        private static String ValidateChoice(String p)
        {
            // Accepts only one of five values, compared exactly with no trimming or case folding,
            // and throws otherwise.
            String[] items={StringTable.CachedString19(),StringTable.CachedString131(),StringTable.CachedString132(),StringTable.CachedString133(),StringTable.CachedString134()};
            if(!items.Contains(p)) throw new ArgumentException(StringTable.CachedString135());
            return p;
        }
        /// <summary>
        /// Reads only after a file has loaded (isFileActive and isFileLoaded). Empty properties keep the
        /// previous values, and negative values are clamped to 0.
        /// </summary>
        private void SnapshotPlaybackState()
        {
            if(player==null || !isFileActive || !isFileLoaded) return;
            // Each property is checked for a non-empty string before it is read as a number, so a
            // missing value keeps the last snapshot instead of becoming 0.
            if(player.GetProperty(StringTable.CachedString106())!=StringTable.CachedString18()) seekPosition=Math.Max(0,player.GetDoubleProperty(StringTable.CachedString106()));
            if(player.GetProperty(StringTable.CachedString95())!=StringTable.CachedString18()) mediaDuration=Math.Max(0,player.GetDoubleProperty(StringTable.CachedString95()));
            // The offset is clamped at 0 but is read without the empty check.
            mediaOffset=Math.Max(0,player.GetDoubleProperty(StringTable.CachedString136()));
            if(player.GetProperty(StringTable.CachedString97())!=StringTable.CachedString18()) mediaWidth=(int)player.GetDoubleProperty(StringTable.CachedString97());
            if(player.GetProperty(StringTable.CachedString98())!=StringTable.CachedString18()) mediaHeight=(int)player.GetDoubleProperty(StringTable.CachedString98());
        }
        /// <summary>
        /// Does nothing outside command loads. A full snapshot is posted while playing; while
        /// paused, only the state strings with a flag are posted, under a different message kind.
        /// </summary>
        private void ReportStatus(string state, string reason = "", string detail = "")
        {
            if(!isCommandLoad) return;
            SnapshotPlaybackState();
            object payload;
            // Duration, position and offset are truncated to whole seconds by the long casts; 12.9
            // s is reported as 12.
            if(!isPaused) payload=new PlaybackSnapshot<string,string,string,long,long,long,int,int>(state,reason,detail,(long)mediaDuration,(long)seekPosition,(long)mediaOffset,mediaWidth,mediaHeight);
            else payload=new TrackInfo<string,string,string,bool>(state,reason,detail,true);
            PostMessageToWeb(new DataMessage<string,string,object>(StringTable.CachedString137(),isPaused?StringTable.CachedString139():StringTable.CachedString138(),payload));
            if(isControlsVisible && isFileActive && player!=null)
                titleLabel.Text=titleLabel.Text+StringTable.CachedString121()+(player.GetDoubleProperty(StringTable.CachedString140())/1e6).ToString(StringTable.CachedString141(),CultureInfo.InvariantCulture)+StringTable.CachedString142();
        }
        private void PublishPlaylist()
        {
            // Runs only for command loads of a loaded file while not paused.
            if(!isCommandLoad || isPaused || !isFileLoaded) return;
            // Listed tracks are reduced to their non-empty language strings.
            string[] languages=((object[])GetTrackList()).Cast<Dictionary<string,object>>().Where(IsListedTrack).Select(GetTrackLanguage).Where(HasTrackLanguage).ToArray();
            string json=serializer.Serialize(languages);
            // The serialized array is compared with the last one sent, so the page gets a message
            // only when the language list changes.
            if(json==lastPlaylistJson) return;
            lastPlaylistJson=json;
            PostMessageToWeb(new PlaylistMessage<string,string[]>(StringTable.CachedString143(),languages));
        }
        /// <summary>
        /// Sets the scaling flags and computes a zoom value relative to plain fit-to-panel. The
        /// zoom value is log2(scale / fit), so fit mode gives 0.
        /// </summary>
        private void ApplyVideoScaling()
        {
            if(player==null || !isFileLoaded || isPaused) return;
            player.SetProperty(StringTable.CachedString144(),scaleMode==StringTable.CachedString134()?StringTable.CachedString70():StringTable.CachedString65());
            player.SetProperty(StringTable.CachedString145(),scaleMode==StringTable.CachedString133()?StringTable.CachedString65():StringTable.CachedString70());
            // The zoom is reset first, so an early return below leaves plain fit instead of an old
            // zoom.
            player.SetProperty(StringTable.CachedString146(),StringTable.CachedString147());
            double videoWidth=player.GetDoubleProperty(StringTable.CachedString148());
            double videoHeight=player.GetDoubleProperty(StringTable.CachedString149());
            double panelWidth=videoPanel.ClientSize.Width;
            double panelHeight=videoPanel.ClientSize.Height;
            if(videoWidth<=0 || videoHeight<=0 || panelWidth<=0 || panelHeight<=0) return;
            double fit=Math.Min(panelWidth/videoWidth,panelHeight/videoHeight);
            // Example: a 1920×800 panel and 1920×1080 video give fit = min(1, 0.741) = 0.741.
            // Width scaling gives scale 1 and zoom log2(1.35) ≈ 0.43; height scaling gives scale =
            // fit and zoom 0.
            double scale=scaleMode==StringTable.CachedString132()?panelWidth/videoWidth:scaleMode==StringTable.CachedString131()?panelHeight/videoHeight:fit;
            if(scale>0 && fit>0) player.SetProperty(StringTable.CachedString146(),Math.Log(scale/fit,2).ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Builds and shows a modal device dialog. If one is already open, it is activated instead
        /// of a second one being created.
        /// </summary>
        private void ShowVoiceDialog(bool isClosing)
        {
            FormClosureState closure=new FormClosureState();
            closure.IsClosing=isClosing;
            closure.Owner=this;
            if(voiceDialog!=null) { voiceDialog.Activate(); return; }
            CloseHandler closeHandler=new CloseHandler();
            closeHandler.ClosureState=closure;
            Form dialog=new Form();
            dialog.Text=StringTable.CachedString150();
            dialog.ClientSize=new Size(460,255);
            dialog.StartPosition=FormStartPosition.CenterParent;
            dialog.FormBorderStyle=FormBorderStyle.FixedDialog;
            dialog.MaximizeBox=false;
            dialog.MinimizeBox=false;
            dialog.Icon=Icon;
            closeHandler.Dialog=dialog;
            try
            {
                CancelState cancel=new CancelState();
                cancel.CancellationSource=new CancellationTokenSource();
                try
                {
                    StatusUpdater updater=new StatusUpdater();
                    updater.Cancellation=cancel;
                    updater.CloseState=closeHandler;
                    updater.ClosureState=closure;
                    Label label=new Label();
                    label.Text=StringTable.CachedString151();
                    label.Dock=DockStyle.Top;
                    label.Height=105;
                    label.Padding=new Padding(12);
                    updater.StatusLabel=label;
                    Button cancelButton=new Button();
                    cancelButton.Text=StringTable.CachedString152();
                    cancelButton.Left=245;
                    cancelButton.Top=211;
                    cancelButton.Width=95;
                    updater.CancelButton=cancelButton;
                    Button closeButton=new Button();
                    closeButton.Text=StringTable.CachedString153();
                    closeButton.Left=350;
                    closeButton.Top=211;
                    closeButton.Width=95;
                    Button actionButton=new Button();
                    actionButton.Text=StringTable.CachedString154();
                    actionButton.Left=12;
                    actionButton.Top=154;
                    actionButton.Width=255;
                    actionButton.Height=32;
                    updater.ActionButton=actionButton;
                    // The labels, buttons and selector share state through the updater object,
                    // which the event handlers use.
                    closeHandler.Dialog.Controls.AddRange(new Control[]{updater.StatusLabel,updater.CancelButton,closeButton,updater.ActionButton});
                    // closeButton is set as the dialog's CancelButton, so Escape in the dialog
                    // acts like the close button.
                    closeHandler.Dialog.CancelButton=closeButton;
                    updater.LogAction=new Action<string,object[]>(updater.PostLog);
                    ComboBox selector=new ComboBox();
                    selector.Left=12;
                    selector.Top=115;
                    selector.Width=430;
                    selector.DropDownStyle=ComboBoxStyle.DropDownList;
                    updater.DeviceSelector=selector;
                    // The device list is read once, when the dialog is built; the selector starts
                    // on the first entry.
                    foreach(SpeechEngine.InputDevice device in SpeechEngine.GetInputDevices()) updater.DeviceSelector.Items.Add(device);
                    updater.DeviceSelector.SelectedIndex=0;
                    closeHandler.Dialog.Controls.Add(updater.DeviceSelector);
                    updater.IsStopped=false;
                    updater.WasAvailable=false;
                    updater.RefreshAction=new Action(updater.RefreshStatus);
                    // RefreshStatus runs once before the dialog is shown, and again when the
                    // dialog is activated.
                    updater.RefreshAction();
                    closeHandler.Dialog.Activated+=new EventHandler(updater.OnDialogActivated);
                    updater.ActionButton.Click+=new EventHandler(updater.OnActionButtonClick);
                    updater.CancelButton.Click+=new EventHandler(updater.OnCancelButtonClick);
                    closeButton.Click+=new EventHandler(closeHandler.OnClose);
                    closeHandler.Dialog.FormClosing+=new FormClosingEventHandler(updater.OnFormClosing);
                    // voiceDialog is set only for the duration of ShowDialog, which blocks until
                    // the dialog closes; the finally clears it even if showing throws.
                    voiceDialog=closeHandler.Dialog;
                    try
                    {
                        closeHandler.Dialog.ShowDialog(this);
                    }
                    finally
                    {
                        voiceDialog=null;
                    }
                }
                finally
                {
                    // The cancellation source is disposed after the dialog has closed, and before
                    // the dialog itself is disposed in the outer finally.
                    if(cancel.CancellationSource!=null) cancel.CancellationSource.Dispose();
                }
            }
            finally
            {
                if(closeHandler.Dialog!=null) closeHandler.Dialog.Dispose();
            }
        }
        private static string QuotePath(string path)
        {
            // Trailing backslashes are removed before wrapping, so C:\dir\ becomes C:\dir between
            // the two wrapper strings.
            return StringTable.CachedString155()+path.TrimEnd('\\')+StringTable.CachedString155();
        }
        /// <summary>
        /// currentIndex acts as a generation number. Incrementing it makes end-file notifications
        /// for earlier waits stop matching, and the pending task completes with false.
        /// </summary>
        private void CancelPendingWait()
        {
            currentIndex++;
            System.Threading.Tasks.TaskCompletionSource<bool> pending=readyCompletion;
            readyCompletion=null;
            if(pending!=null) pending.TrySetResult(false);
        }
        private void HandleEndFileEvent(Dictionary<string,object> d)
        {
            // Completes the wait with true only when the notification's index equals the current
            // generation. A missing index defaults to -1; a non-numeric index makes
            // GetNumberSetting throw.
            if(readyCompletion!=null && GetNumberSetting(d,StringTable.CachedString156(),-1)==currentIndex) readyCompletion.TrySetResult(true);
        }
        private void InitializeLayout()
        {
            // The strip is 40 px tall, and LayoutStrip slides it against this height.
            stripHeight=40;
            SuspendLayout();
            topToolStrip.Dock=DockStyle.None;
            topToolStrip.AutoSize=false;
            backdropPanel.Controls.Add(topToolStrip);
            Controls.Add(backdropPanel);
            backdropPanel.Dock=DockStyle.Top;
            backdropPanel.Height=stripHeight;
            // SendToBack puts the backdrop first in docking order, so it takes the top edge before
            // other docked controls.
            backdropPanel.SendToBack();
            ResumeLayout(true);
            LayoutStrip();
            retryPanel.BringToFront();
            Resize+=new EventHandler(OnFormResize);
            animationTimer.Tick+=new EventHandler(OnAnimationTick);
            hideTimer.Tick+=new EventHandler(OnHideTimerTick);
        }
        private void LayoutStrip()
        {
            // When suppressed, only a rounded fraction of the strip is shown. For example, a
            // fraction of 0.25 gives 10 px visible, with the 40 px strip placed at y = -30 so its
            // bottom edge shows.
            int visibleHeight=isSuppressed?(int)Math.Round(stripHeight*stripFraction):stripHeight;
            if(isSuppressed)
            {
                backdropPanel.Bounds=new Rectangle(0,0,ClientSize.Width,visibleHeight);
                backdropPanel.BringToFront();
            }
            else backdropPanel.Height=stripHeight;
            topToolStrip.Bounds=new Rectangle(0,visibleHeight-stripHeight,ClientSize.Width,stripHeight);
            // At fraction 0 the backdrop is hidden entirely, so it does not block clicks.
            backdropPanel.Visible=visibleHeight>0;
            if(isSuppressed) PositionOverlay();
        }
        /// <summary>
        /// Starts a show or hide animation. If the strip is already in the requested state, nothing
        /// changes.
        /// </summary>
        private void SetControlsVisible(bool visible, DateTime now)
        {
            if(isStripShown==visible) return;
            // The current fraction is updated before the direction flips, so a reversal mid-slide
            // starts from where the strip is instead of jumping.
            UpdateStripFraction(now);
            isStripShown=visible;
            stripStartFraction=stripFraction;
            stripAnimationStart=now;
            if(visible)
            {
                // On show, the strip is laid out and made visible before the timer starts, so the
                // first tick animates a strip that is already on screen.
                LayoutStrip();
                topToolStrip.Visible=true;
            }
            animationTimer.Start();
        }
    }
}
