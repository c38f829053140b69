/*
 * Connects a WebView2 page to the form and to a playback engine held in `player`. HandleMessage
 * turns each web message into a dictionary, reads its type field and sends it to zoom, volume,
 * seek, track, fullscreen, log or command handling. HandleCommandAsync checks the command payload,
 * updates the form's playback fields and posts a success or error reply to the page.
 * TryNavigateAsync, RunScriptAsync and OnOpenUrlClick drive the WebView directly. The nested
 * classes hold state that event handlers share, such as a cancellation source, a closing flag and
 * a dialog's controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Localization;

namespace App
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Navigates and returns true only when the navigation recorded at its start completes
        /// successfully within 15 seconds and a script run afterwards returns the expected table
        /// string. On timeout it stops the navigation and returns false. It needs
        /// webView.CoreWebView2 to exist already.
        /// </summary>
        private async Task<bool> TryNavigateAsync(string url)
        {
            // Only ever set to true; a failed completion leaves it unset, so a failing navigation
            // ends through the 15-second timeout.
            var completion = new TaskCompletionSource<bool>();
            // Shared by both handlers below, and it stays 0 until NavigationStarting fires.
            ulong navigationId = 0;
            EventHandler<CoreWebView2NavigationStartingEventArgs> startingHandler =
                delegate (object sender, CoreWebView2NavigationStartingEventArgs args)
                {
                    // Each start overwrites the id, so only the most recently started navigation
                    // can complete the wait.
                    navigationId = args.NavigationId;
                };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completedHandler =
                delegate (object sender, CoreWebView2NavigationCompletedEventArgs args)
                {
                    // Matching ids keeps the completion of an earlier navigation that is still
                    // running from ending this wait.
                    if (args.IsSuccess && args.NavigationId == navigationId)
                    {
                        completion.TrySetResult(true);
                    }
                };
            // Handlers are attached before Navigate is called, so the starting event of this
            // navigation cannot be missed.
            webView.CoreWebView2.NavigationStarting += startingHandler;
            webView.CoreWebView2.NavigationCompleted += completedHandler;
            try
            {
                webView.CoreWebView2.Navigate(url);
                // WhenAny returns whichever task finishes first; the delay gives the 15000 ms
                // limit.
                Task finished = await Task.WhenAny(completion.Task, Task.Delay(15000));
                if (finished != completion.Task)
                {
                    // Stops the pending navigation so it does not finish after the method has
                    // reported failure.
                    webView.CoreWebView2.Stop();
                    return false;
                }
                if (!await completion.Task)
                {
                    return false;
                }
                // ExecuteScriptAsync returns the script's result as JSON text, and that text is
                // compared literally with a table string.
                string scriptResult = await webView.CoreWebView2.ExecuteScriptAsync(StringTable.CachedString542());
                return scriptResult == StringTable.CachedString543();
            }
            finally
            {
                // The finally block removes both handlers on every path, including exceptions, so
                // repeated calls do not pile up subscriptions.
                webView.CoreWebView2.NavigationStarting -= startingHandler;
                webView.CoreWebView2.NavigationCompleted -= completedHandler;
            }
        }
        /// <summary>
        /// Handles one web message. The type value picks a branch. A missing key makes the
        /// dictionary indexer throw KeyNotFoundException, and a range check may throw
        /// ArgumentException; both reach the caller. Types not matched earlier need `player` and
        /// are dropped when it is null.
        /// </summary>
        private void HandleMessage(CoreWebView2WebMessageReceivedEventArgs messageArgs)
        {
            var message = serializer.Deserialize<Dictionary<string, object>>(messageArgs.WebMessageAsJson);
            // Convert.ToString gives an empty string for a null value, so such a message matches
            // no branch unless a table string is empty.
            string type = Convert.ToString(message[StringTable.CachedString87()]);
            if (type == StringTable.CachedString544())
            {
                // A missing value defaults to 0, which fails the range check, so nothing changes.
                double scale = GetNumberSetting(message, StringTable.CachedString545(), 0);
                // Accepts a scale from 0.25 to 8 and ignores values within 0.01 of 1.
                if (scale >= 0.25 && scale <= 8 && Math.Abs(scale - 1) > 0.01)
                {
                    // Divides the current zoom: at ZoomFactor 1.0, a scale of 1.25 gives 0.8 and a
                    // scale of 0.5 gives 2.0.
                    double zoom = webView.ZoomFactor / scale;
                    // The new zoom must stay between 0.1 and 4 and differ from the current one by
                    // more than 0.005, which skips tiny changes.
                    if (zoom >= 0.1 && zoom <= 4 && Math.Abs(zoom - webView.ZoomFactor) > 0.005)
                    {
                        webView.ZoomFactor = zoom;
                    }
                }
            }
            else if (type == StringTable.CachedString546())
            {
                // The call returns at the first await inside it, and its errors are handled there
                // rather than here.
                HandleCommandAsync(message);
            }
            else if (type == StringTable.CachedString547())
            {
                HandleEndFileEvent(message);
            }
            else if (type == StringTable.CachedString548())
            {
                HandleRequest(message);
            }
            else if (type == StringTable.CachedString549())
            {
                ToggleFullscreen();
            }
            else if (type == StringTable.CachedString550())
            {
                // Volume steps apply only when isFileActive is set and a playback engine exists. Any
                // other step value is dropped without a reply.
                if (!isFileActive || player == null)
                {
                    return;
                }
                double step = GetNumberSetting(message, StringTable.CachedString551(), 0);
                // Only steps of +5 or -5 are accepted.
                if (step != 5 && step != -5)
                {
                    return;
                }
                // Clamps the result to 0..100: 98 + 5 gives 100, and 3 - 5 gives 0.
                double volume = Math.Max(0, Math.Min(100, player.GetDoubleProperty(StringTable.CachedString60()) + step));
                SetVolume(volume);
                // Posts the clamped volume back to the page so the page shows the value actually
                // applied.
                PostMessageToWeb(new Pair<string, double>(StringTable.CachedString552(), volume));
            }
            else if (type == StringTable.CachedString60())
            {
                // A missing value defaults to 0. Unlike the step branch, this branch does not
                // check isFileActive or `player` before calling SetVolume.
                double volume = GetNumberSetting(message, StringTable.CachedString553(), 0);
                if (volume < 0 || volume > 100)
                {
                    throw new ArgumentException(StringTable.CachedString59());
                }
                SetVolume(volume);
            }
            else if (type == StringTable.CachedString554())
            {
                // String concatenation turns the value into text, and a null value adds nothing.
                LogMessage(StringTable.CachedString555() + message[StringTable.CachedString556()]);
            }
            else if (type == StringTable.CachedString113())
            {
                // The address and start position come straight from the message, and null is
                // passed as the third PlayFile argument.
                PlayFile(Convert.ToString(message[StringTable.CachedString128()]), Convert.ToDouble(message[StringTable.CachedString557()]), null);
            }
            else if (type == StringTable.CachedString558())
            {
                // Closes the open drop-down of every drop-down item on the top tool strip; other
                // item kinds are skipped.
                foreach (ToolStripItem item in topToolStrip.Items)
                {
                    if (item is ToolStripDropDownItem dropDownItem)
                    {
                        dropDownItem.HideDropDown();
                    }
                }
            }
            else if (type == StringTable.CachedString81())
            {
                EndPlayback(false);
            }
            else
            {
                // Every remaining type acts on the engine, so without one the message is dropped
                // without a reply.
                if (player == null)
                {
                    return;
                }
                if (type == StringTable.CachedString75())
                {
                    // The boolean value chooses between two fixed property values.
                    player.SetProperty(StringTable.CachedString75(), Convert.ToBoolean(message[StringTable.CachedString553()]) ? StringTable.CachedString65() : StringTable.CachedString70());
                }
                else if (type == StringTable.CachedString94())
                {
                    // The position is formatted with the invariant culture so the decimal
                    // separator is always '.', for example 12.5 gives "12.5" even under a comma
                    // locale.
                    player.Command(new[]
                    {
                        StringTable.CachedString94(),
                        Convert.ToDouble(message[StringTable.CachedString559()]).ToString(CultureInfo.InvariantCulture),
                        Convert.ToBoolean(message[StringTable.CachedString183()]) ? StringTable.CachedString183() : StringTable.CachedString181()
                    });
                }
                else if (type == StringTable.CachedString381())
                {
                    string settingKey = GetStringSetting(message, StringTable.CachedString417(), StringTable.CachedString18());
                    // A negative id sends a fixed table value in place of a number.
                    int trackId = Convert.ToInt32(message[StringTable.CachedString86()]);
                    // Only two setting keys are accepted; any other value throws.
                    if (settingKey != StringTable.CachedString119() && settingKey != StringTable.CachedString120())
                    {
                        throw new ArgumentException(StringTable.CachedString560());
                    }
                    // The setting key chooses which of two engine properties gets the track id.
                    player.SetProperty(settingKey == StringTable.CachedString119() ? StringTable.CachedString561() : StringTable.CachedString186(), trackId < 0 ? StringTable.CachedString70() : trackId.ToString());
                }
            }
        }
        /// <summary>
        /// Runs a script with a fixed table prefix, and only when CoreWebView2 exists; otherwise it
        /// does nothing. Failures are logged by exception type name only and are not rethrown.
        /// </summary>
        private async Task RunScriptAsync(string script)
        {
            try
            {
                if (webView.CoreWebView2 != null)
                {
                    await webView.CoreWebView2.ExecuteScriptAsync(StringTable.CachedString562() + script);
                }
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.CachedString563() + ex.GetType().Name);
            }
        }
        /// <summary>
        /// Builds a modal dialog with one text box and an OK button. Only OK continues, and the
        /// dialog is disposed when the using block ends.
        /// </summary>
        private async void OnOpenUrlClick(object sender, EventArgs e)
        {
            using (var dialogForm = new Form())
            {
                dialogForm.Text = StringTable.CachedString27();
                dialogForm.Width = 650;
                dialogForm.Height = 170;
                dialogForm.StartPosition = FormStartPosition.CenterParent;
                var inputBox = new TextBox { Left = 15, Top = 20, Width = 600, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                var okButton = new Button { Text = StringTable.CachedString564(), Left = 510, Top = 65, Width = 105, DialogResult = DialogResult.OK };
                dialogForm.Controls.Add(inputBox);
                dialogForm.Controls.Add(okButton);
                dialogForm.AcceptButton = okButton;
                // Closing the dialog or any result other than OK returns without doing anything.
                if (dialogForm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // Wraps the trimmed input in a payload dictionary so GetUrlSetting checks it
                    // the same way it checks command payloads.
                    var payload = new Dictionary<string, object> { { StringTable.CachedString128(), inputBox.Text.Trim() } };
                    string serializedValue = GetUrlSetting(payload);
                    // The value goes through serializer.Serialize before it is placed between two
                    // script fragments. Without a CoreWebView2, a fixed table string is used as
                    // the result.
                    string resultText = webView.CoreWebView2 !=
                               null
                                   ? await webView.CoreWebView2.ExecuteScriptAsync(
                                       StringTable.CachedString565() + serializer.Serialize(serializedValue) + StringTable.CachedString566())
                                   : StringTable.CachedString567();
                    // Any result other than the expected table string shows a failure message.
                    if (resultText != StringTable.CachedString543())
                    {
                        MessageBox.Show(this, StringTable.CachedString568(), StringTable.CachedString3());
                    }
                }
                catch (Exception ex)
                {
                    // Logs only the exception type name, then tells the user with a separate
                    // message.
                    LogMessage(StringTable.CachedString569() + ex.GetType().Name);
                    MessageBox.Show(this, StringTable.CachedString570(), StringTable.CachedString3());
                }
            }
        }
        /// <summary>
        /// Reads the command name (a table default when it is absent), requires a nested payload
        /// dictionary and dispatches on the name. Most branches end with a success notice unless
        /// the form is closing. The unsupported group and Close return before that notice. Any
        /// exception, including one from an awaited call, is logged and answered with an error
        /// message.
        /// </summary>
        private async void HandleCommandAsync(Dictionary<string, object> arguments)
        {
            string commandName = GetStringSetting(arguments, StringTable.CachedString571(), StringTable.CachedString18());
            try
            {
                // The `as` cast yields null for a value that is not a dictionary, so a missing
                // payload and a wrong-typed payload both throw.
                var commandObject = arguments.ContainsKey(StringTable.CachedString284()) ? arguments[StringTable.CachedString284()] as Dictionary<string, object> : null;
                if (commandObject == null)
                {
                    throw new ArgumentException(StringTable.CachedString572());
                }
                // Two names load media; the second asks for the media to start paused.
                if (commandName == StringTable.CachedString573() || commandName == StringTable.CachedString574())
                {
                    string mediaSource = GetUrlSetting(commandObject);
                    double seconds = GetNumberSetting(commandObject, StringTable.CachedString597(), 0);
                    double rate = GetNumberSetting(commandObject, StringTable.CachedString66(), 1);
                    // The start position must lie between 0 and 315360000 and the rate between
                    // 0.25 and 4, otherwise the load is rejected.
                    if (seconds < 0 || seconds > 315360000 || rate < 0.25 || rate > 4)
                    {
                        throw new ArgumentException(StringTable.CachedString598());
                    }
                    string requestedScale =
                        ValidateChoice(GetStringSetting(commandObject, StringTable.CachedString599(), StringTable.CachedString19()));
                    string language =
                        NormalizeLanguage(GetStringSetting(commandObject, StringTable.CachedString600(), StringTable.CachedString18()));
                    // isEnabled can be true only for the first load name, and only when the field
                    // matches a table string ignoring case.
                    bool isEnabled =
                        commandName != StringTable.CachedString574() && GetStringSetting(commandObject, StringTable.CachedString601(), StringTable.CachedString18()).Equals(StringTable.CachedString543(), StringComparison.OrdinalIgnoreCase);
                    if (isEnabled)
                    {
                        // When PrepareAsync reports not ready, the load is abandoned silently: no
                        // state is changed and no acknowledgement is posted.
                        bool ready = await PrepareAsync();
                        if (!ready)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Loads that skip preparation cancel any wait that is still pending.
                        CancelPendingWait();
                    }
                    // These fields are assigned only after every check and the preparation have
                    // passed, so a rejected load leaves the earlier values in place.
                    isCommandLoad = true;
                    isPaused = commandName == StringTable.CachedString574();
                    playbackRate = rate;
                    scaleMode = requestedScale;
                    preferredLanguage = language;
                    isSuppressed = isEnabled;
                    // A chained assignment sets all three fields to 0.
                    seekPosition = mediaDuration = mediaOffset = 0;
                    mediaWidth = mediaHeight = 0;
                    lastPlaylistJson = StringTable.CachedString18();
                    // The optional nested dictionary is passed on, or null when it is missing or
                    // not a dictionary.
                    PlayFile(mediaSource, seconds, commandObject.ContainsKey(StringTable.CachedString602()) ? commandObject[StringTable.CachedString602()] as Dictionary<string, object> : null);
                    // For a paused load, after PlayFile this sets one engine property, hides the
                    // overlay panel and brings the web view to the front.
                    if (isPaused)
                    {
                        player.SetProperty(StringTable.CachedString603(), StringTable.CachedString70());
                        overlayPanel.Visible = false;
                        webView.BringToFront();
                    }
                }
                else if (commandName == StringTable.CachedString575() || commandName == StringTable.CachedString576())
                {
                    // Both pairs of names set the same property to one of two fixed values. The
                    // change applies only with an active file and an engine, yet the command is
                    // still acknowledged as a success.
                    if (isFileActive && player != null)
                    {
                        player.SetProperty(StringTable.CachedString75(), StringTable.CachedString70());
                    }
                }
                else if (commandName == StringTable.CachedString577() || commandName == StringTable.CachedString578())
                {
                    if (isFileActive && player != null)
                    {
                        player.SetProperty(StringTable.CachedString75(), StringTable.CachedString65());
                    }
                }
                else if (commandName == StringTable.CachedString579())
                {
                    double position = GetNumberSetting(commandObject, StringTable.CachedString559(), 0);
                    // Seek positions use the same 0 to 315360000 range as loads.
                    if (position < 0 || position > 315360000)
                    {
                        throw new ArgumentException(StringTable.CachedString604());
                    }
                    if (isFileActive && player != null)
                    {
                        // Seeks only when isFileActive is set and the engine exists. The position range
                        // check still runs either way.
                        player.Command(new[] { StringTable.CachedString94(), position.ToString(CultureInfo.InvariantCulture), StringTable.CachedString605() });
                    }
                }
                else if (commandName == StringTable.CachedString580())
                {
                    // This name ends playback only when the current load is not paused.
                    if (!isPaused)
                    {
                        EndPlayback(false);
                    }
                }
                else if (commandName == StringTable.CachedString581())
                {
                    EndPlayback(false);
                }
                else if (commandName == StringTable.CachedString582())
                {
                    // Accepts rates from 0.25 to 4 only.
                    double newRate = GetNumberSetting(commandObject, StringTable.CachedString66(), 1);
                    if (newRate < 0.25 || newRate > 4)
                    {
                        throw new ArgumentException(StringTable.CachedString606());
                    }
                    // The rate is stored even when no file is active; the engine receives it only
                    // while a file is active.
                    playbackRate = newRate;
                    if (isFileActive && player != null)
                    {
                        player.SetProperty(StringTable.CachedString66(), newRate.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else if (commandName == StringTable.CachedString583())
                {
                    // The normalized language is stored whether or not it can be applied now.
                    preferredLanguage =
                        NormalizeLanguage(GetStringSetting(commandObject, StringTable.CachedString332(), StringTable.CachedString18()));
                    if (player != null && isFileActive)
                    {
                        player.SetProperty(StringTable.CachedString67(), preferredLanguage);
                        // Takes the first track whose id-key value equals the language. If
                        // GetTrackList does not return an object array, the cast throws and the
                        // catch reports an error.
                        var track = ((object[])GetTrackList()).Cast<Dictionary<string, object>>()
                            .FirstOrDefault(candidate => GetStringSetting(candidate, StringTable.CachedString86(), StringTable.CachedString18()) == preferredLanguage);
                        // With no matching track, a fixed table value is set instead of a track
                        // id.
                        player.SetProperty(StringTable.CachedString561(), track == null ? StringTable.CachedString69() : GetStringSetting(track, StringTable.CachedString86(), StringTable.CachedString18()));
                    }
                }
                else if (commandName == StringTable.CachedString584())
                {
                    scaleMode =
                        ValidateChoice(GetStringSetting(commandObject, StringTable.CachedString599(), StringTable.CachedString19()));
                    ApplyVideoScaling();
                }
                else if (commandName == StringTable.CachedString585())
                {
                    // isTopmost is true only on an exact match; the engine receives the value only
                    // when it exists.
                    isTopmost = GetStringSetting(commandObject, StringTable.CachedString607(), StringTable.CachedString18()) == StringTable.CachedString608();
                    if (player != null)
                    {
                        player.SetProperty(StringTable.CachedString68(), isTopmost ? StringTable.CachedString70() : StringTable.CachedString69());
                    }
                }
                else if (commandName == StringTable.CachedString586())
                {
                    // Controls count as visible on a case-insensitive match of one string or an
                    // exact match of another.
                    isControlsVisible = GetStringSetting(commandObject, StringTable.CachedString609(), StringTable.CachedString18()).Equals(StringTable.CachedString543(), StringComparison.OrdinalIgnoreCase) ||
                         GetStringSetting(commandObject, StringTable.CachedString609(), StringTable.CachedString18()) == StringTable.CachedString610();
                }
                else if (commandName == StringTable.CachedString587())
                {
                }
                else if (commandName == StringTable.CachedString588())
                {
                    // The readiness result is ignored here, unlike in the load branch.
                    await PrepareAsync();
                }
                else if (commandName == StringTable.CachedString589())
                {
                    // Returning right after Close skips the success notice.
                    Close();
                    return;
                }
                else if (commandName == StringTable.CachedString590())
                {
                    ShowVoiceDialog(false);
                }
                else if (commandName == StringTable.CachedString591())
                {
                    ShowVoiceDialog(true);
                }
                else if (commandName == StringTable.CachedString592())
                {
                    await LoadPageAsync(GetStringSetting(commandObject, StringTable.CachedString128(), StringTable.CachedString18()), true, false);
                }
                else if (commandName == StringTable.CachedString593() ||
                         commandName == StringTable.CachedString594() ||
                         commandName == StringTable.CachedString595() ||
                         commandName == StringTable.CachedString596())
                {
                    // These four names get a status reply with false and a fixed reason, and the
                    // return skips the success notice.
                    PostMessageToWeb(new StatusMessage<string, string, bool, string>(StringTable.CachedString611(), commandName, false, StringTable.CachedString612()));
                    return;
                }
                else
                {
                    // An unknown name throws, and the catch below turns it into an error reply.
                    throw new ArgumentException(StringTable.CachedString613());
                }
                // No acknowledgement is posted while isFormClosing is set.
                if (!isFormClosing)
                {
                    PostMessageToWeb(new Notice<string, string, bool>(StringTable.CachedString611(), commandName, true));
                }
            }
            catch (Exception ex)
            {
                // The log line holds the command name, the exception type name and the stack
                // trace, joined by a table separator.
                LogMessage(StringTable.CachedString614() + commandName + StringTable.CachedString50() + ex.GetType().Name + StringTable.CachedString50() + ex.StackTrace);
                PostMessageToWeb(new ErrorMessage<string, string, bool, string>(StringTable.CachedString611(), commandName, false, StringTable.CachedString615()));
                if (commandName == StringTable.CachedString573() || commandName == StringTable.CachedString574())
                {
                    // A failed load stops playback, then restores isCommandLoad and isPaused before
                    // reporting status, so the reported state matches the request.
                    StopPlayback();
                    isCommandLoad = true;
                    isPaused = commandName == StringTable.CachedString574();
                    // Reports a fixed status after isCommandLoad and isPaused have been put back.
                    ReportStatus(StringTable.CachedString79(), StringTable.CachedString616(), StringTable.CachedString617());
                }
            }
        }
        /// <summary>
        /// Holds a setting key, a value and the owning form for an event handler. OnTriggered runs
        /// ApplySetting through Owner.InvokeSafely. ApplySetting picks one of two engine properties
        /// from the key, in the same way as the track branch of HandleMessage.
        /// </summary>
        private sealed class SettingRelay
        {
            public string SettingKey;
            public string SettingValue;
            public MainForm Owner;

            public void OnTriggered(object sender, EventArgs e)
            {
                Owner.InvokeSafely(new Action(ApplySetting));
            }

            public void ApplySetting()
            {
                Owner.player.SetProperty(SettingKey == StringTable.CachedString119() ? StringTable.CachedString561() : StringTable.CachedString186(), SettingValue);
            }
        }

        /// <summary>
        /// Lets several handler objects reach the same owner form through one shared instance.
        /// </summary>
        private sealed class FormClosureState
        {
            public MainForm Owner;
            public bool IsClosing;
        }

        /// <summary>
        /// Closes the given dialog when used as an event handler.
        /// </summary>
        private sealed class CloseHandler
        {
            public FormClosureState ClosureState;
            public Form Dialog;

            public void OnClose(object sender, EventArgs e)
            {
                Dialog.Close();
            }
        }

        /// <summary>
        /// Holds the cancellation source in an object so every handler given this instance sees the
        /// same source, even after it is replaced.
        /// </summary>
        private sealed class CancelState
        {
            public CancellationTokenSource CancellationSource;
        }

        private sealed partial class StatusUpdater
        {
            /// <summary>
            /// These public fields are set from outside the class; PostLog passes the shared state
            /// objects on to each LogDispatch.
            /// </summary>
            public CancelState Cancellation;
            public CloseHandler CloseState;
            public FormClosureState ClosureState;
            public Label StatusLabel;
            public Button CancelButton;
            public Button ActionButton;
            public Action<string, object[]> LogAction;
            public ComboBox DeviceSelector;
            public bool IsStopped;
            public bool WasAvailable;
            public Action RefreshAction;

            /// <summary>
            /// Queues a log entry to run on the owner's UI thread without waiting for it.
            /// </summary>
            public void PostLog(string format, object[] args)
            {
                LogDispatch dispatch = new LogDispatch
                {
                    Parent = this,
                    Cancellation = Cancellation,
                    CloseState = CloseState,
                    ClosureState = ClosureState,
                    Format = format,
                    Arguments = args,
                };
                // Skips logging once the owner is disposed or while isFormClosing is set.
                if (ClosureState.Owner.IsDisposed || ClosureState.Owner.isFormClosing)
                {
                    return;
                }
                try
                {
                    // BeginInvoke throws InvalidOperationException when the owner has no window
                    // handle; that case is swallowed and the entry is lost.
                    ClosureState.Owner.BeginInvoke(new Action(dispatch.Run));
                }
                catch (InvalidOperationException)
                {
                }
            }
            /// <summary>
            /// Updates the status label from the speech engine's availability. It does nothing once
            /// IsStopped is set.
            /// </summary>
            public void RefreshStatus()
            {
                if (IsStopped)
                {
                    return;
                }
                bool available = SpeechEngine.HasRegistryEntry();
                // Going from unavailable to available sets one text, and going from available to
                // unavailable sets the other. While it stays unavailable the label is left alone.
                if (available)
                {
                    StatusLabel.Text = StringTable.CachedString618();
                }
                else if (WasAvailable)
                {
                    StatusLabel.Text = StringTable.CachedString151();
                }
                // The stored value is what the next call compares against to spot a change.
                WasAvailable = available;
            }
            /// <summary>
            /// Runs whatever refresh delegate was assigned each time the dialog is activated.
            /// </summary>
            public void OnDialogActivated(object sender, EventArgs e)
            {
                RefreshAction();
            }
        }
    }
}
