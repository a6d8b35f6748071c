/*
 * Runs the floating session window. At load it parses the launch arguments into session settings,
 * claims a global mutex for this session, and then exchanges JSON envelopes with the local agent.
 * Messages arrive as WM_COPYDATA on the window hook, and messages go out through a one-instance
 * named pipe server that waits for the agent to connect. Each outgoing envelope carries a toolId
 * (1 chat, 2 file transfer, 3 pause or resume, 4 control access, 5 end session) and a data string,
 * which for file transfer is itself serialized JSON. Incoming file events update FileTransferItem
 * records in _fileTransferItems and the cards in FileTransferListPanel, which are found by
 * matching a card's Tag to the file id. The four panels share one slot under the header, only one
 * is open at a time, and hiding them also wipes the whiteboard.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace JalveMex
{
    public partial class MainWindow : Window
    {
        // Windows message type used for inter-process IPC
        public static readonly int WM_COPYDATA = 0x004A;
        private static readonly object _agentLogFileLock = new object();
        /// <summary>
        /// Display names of the quick commands. ExecuteCommand switches on these exact strings, so
        /// an entry renamed here but not in that switch shows in the list and then does nothing
        /// when confirmed.
        /// </summary>
        private readonly List<string> allCommands;
        private double originalWidth;
        private double originalHeight;
        private Brush currentBrush = Brushes.Black;
        /// <summary>
        /// Stroke width that MouseMove and MouseUp give to line, ellipse and rectangle shapes.
        /// Pencil ink keeps the InkCanvas's own drawing attributes and does not use this value.
        /// </summary>
        private double currentThickness = 2;
        /// <summary>
        /// Stroke colour for drawn shapes. Pencil ink takes its colour from
        /// OverlayInkCanvas.DefaultDrawingAttributes instead, and both swatch handlers set the two
        /// together. Until a colour is picked, shapes draw red while ink uses WPF's default black.
        /// </summary>
        private SolidColorBrush selectedColor = Brushes.Red; // Default color
        private InkOverlayWindow inkOverlayWindow;
        /// <summary>
        /// Canvas position of the last mouse press. Shape previews are stretched from this point to
        /// the cursor, and text boxes and eraser hits use it too.
        /// </summary>
        private Point startPoint;
        /// <summary>
        /// Name of the active shape tool: "Line", "Ellipse", "Rectangle" or null. When it is null
        /// and the canvas is in EditingMode.None, a press starts a selection rectangle instead of a
        /// shape.
        /// </summary>
        private string currentShape = null;
        /// <summary>
        /// Shape that follows the cursor while a shape is being dragged. MouseMove replaces it on
        /// every move, and MouseUp keeps the last one on the canvas and clears this reference.
        /// </summary>
        private Shape previewShape = null;
        /// <summary>
        /// Holds the per-session named mutex for the window's lifetime. It stays null when another
        /// instance already owns the mutex, so Window_Closed skips the release.
        /// </summary>
        private Mutex _instanceMutex;
        /// <summary>
        /// Tracks whether the last request sent with toolId 4 was REVOKE_ACCESS. Each click on the
        /// settings item sends the opposite request and flips this flag.
        /// </summary>
        private bool isControlRevoked;
        private bool isScreenSharingPaused;
        /// <summary>
        /// Set when a chat message arrives while the chat panel is closed. Opening the chat panel
        /// clears it. Minimize reads it to decide whether the red dot on the icon is shown.
        /// </summary>
        private bool hasUnreadChat = false;
        /// <summary>
        /// One-shot flag for the text tool. The next canvas press places one text box and clears
        /// the flag.
        /// </summary>
        private bool isTextMode = false;
        private bool isEraserMode = false;
        /// <summary>
        /// True from a press that starts a rubber-band selection until the matching MouseUp
        /// finishes it.
        /// </summary>
        private bool isSelectingRect = false;
        private Point selectionStart;
        /// <summary>
        /// Dashed rectangle drawn while a selection is dragged. It is created on demand and removed
        /// and nulled on MouseUp, so each drag builds a new one.
        /// </summary>
        private Rectangle selectionPreview;
        /// <summary>
        /// Transfer records that have reached the agent: outbound files after Send Files, and
        /// inbound files after a metadata message arrives. Progress, completion and the View File
        /// link look items up here by FileId or FtId.
        /// </summary>
        private List<FileTransferItem> _fileTransferItems = new List<FileTransferItem>();
        /// <summary>
        /// Local paths picked by browse or drop that have not been sent yet. Send Files reads this
        /// list and then clears it. The card remove button deletes one entry by file name.
        /// </summary>
        private List<string> _queuedFilePaths = new List<string>();

        /// <summary>
        /// Chat history bound to MessagesItemsControl in MainWindow_Loaded. It is an
        /// ObservableCollection so each added message shows without rebinding the list.
        /// </summary>
        public ObservableCollection<ChatMessage> Messages { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            Messages = new ObservableCollection<ChatMessage>();

            allCommands = new List<string>
            {
                "Manage Accounts",
                "Disc Cleanup",
                "Control Panel Settings",
                "System Tools",
                "Shutdown",
                "Restart",
                "Lock",
                "Log off"
            };
        }

        /// <summary>
        /// User32 SendMessage declared for window messaging. The parameterless SendMessage()
        /// further down is the chat send method, a different overload.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The window handle exists only from this point, so the message hook is attached here
        /// rather than in the constructor or in Loaded.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null)
            {
                // Every message sent to this window now passes through WndProc before WPF handles
                // it, and that is how the agent's WM_COPYDATA payloads are received.
                hwndSource.AddHook(WndProc);
            }
        }

        /// <summary>
        /// Decodes WM_COPYDATA messages from the agent and passes the text to ParseCmdFromAgent.
        /// All other messages are left unhandled. The hook runs on the window's UI thread, so
        /// everything ParseCmdFromAgent triggers runs synchronously before this returns.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msgId, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msgId == WM_COPYDATA)
            {
                try
                {
                    // lParam points to a COPYDATASTRUCT owned by the sender. It is copied into the
                    // managed CopyDataStruct, whose field order matches the native layout.
                    CopyDataStruct copyData = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));
                    // cbData is a byte count, and the bytes are read as ANSI characters. For
                    // example, a 40-byte payload gives a 40-character string, and any terminating
                    // NUL inside those bytes stays part of the string.
                    string messageReceived = Marshal.PtrToStringAnsi(copyData.lpData, copyData.cbData);

                    ParseCmdFromAgent(messageReceived);
                    // Marking the message handled stops WPF from processing it further. The hook's
                    // return value is zero either way.
                    handled = true;
                }
                catch (Exception)
                {
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Routes one agent envelope by toolId: 1 appends a chat message from the technician, and 2
        /// carries a JSON file-transfer event whose "type" chooses between new incoming file,
        /// progress and completion. Other toolIds, unknown types and malformed JSON change nothing,
        /// because the whole body sits in the try.
        /// </summary>
        private void ParseCmdFromAgent(string message)
        {

            try
            {
                DataPacket packet = JsonConvert.DeserializeObject<DataPacket>(message);
                // Envelopes without an inner data object are dropped before any tool dispatch.
                if (packet?.data == null)
                    return;

                string data = packet.data.data;
                // Chat from the agent is labelled with the techName launch argument, or
                // "Technician" when it was not given. This is the same fallback the header uses.
                string displayName = GlobalConf.sessionParamsDict.ContainsKey("techName")
                                  ? GlobalConf.sessionParamsDict["techName"]
                                  : "Technician";

                if (packet.toolId == 1)
                {
                    // The hook already runs on the UI thread, so this Invoke executes inline. It
                    // keeps the collection and element updates on the dispatcher if the call ever
                    // comes from another thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AddMessage(displayName, data, false);
                        // An incoming message only raises the unread markers when the chat panel
                        // is closed. The dot on the minimized icon is lit only when the window is
                        // currently minimized.
                        if (ChatPanel.Visibility != Visibility.Visible)
                        {
                            hasUnreadChat = true;
                            ChatNotificationDot.Visibility = Visibility.Visible;
                            if (MinimizedIconContent.Visibility == Visibility.Visible)
                            {
                                MinimizedChatNotificationDot.Visibility = Visibility.Visible;
                            }
                        }
                    });
                }
                else if (packet.toolId == 2)
                {
                    // The inner data of a toolId 2 envelope is itself a JSON object. With
                    // Dictionary<string, object>, numbers come back as long or double and strings
                    // as string, which the Convert calls below accept.
                    var fileCommand = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                    // A missing "type" becomes an empty string, which matches none of the
                    // branches, so the event is ignored.
                    string commandType = fileCommand.ContainsKey("type") ? fileCommand["type"].ToString() : "";

                    if (commandType == "INCOMING_FILE_METADATA")
                    {
                        // Agent sent: { type, ftId, fileName, fileSize, fileId }
                        string ftId = fileCommand["ftId"].ToString();
                        string incomingFileName = fileCommand["fileName"].ToString();
                        // A missing key here throws KeyNotFoundException, and the outer catch
                        // drops the whole event without creating a card.
                        long incomingFileSize = Convert.ToInt64(fileCommand["fileSize"]);
                        string inboundFileId = fileCommand["fileId"].ToString();
                        ReceiveIncomingFileMetadata(ftId, incomingFileName, incomingFileSize, inboundFileId);
                    }
                    else if (commandType == "PROGRESS")
                    {
                        // Agent sent: { type, fileId, bytesTransferred, totalBytes, progressPercent }
                        string progressFileId = fileCommand["fileId"].ToString();
                        long bytesTransferred = Convert.ToInt64(fileCommand["bytesTransferred"]);
                        long totalBytes = Convert.ToInt64(fileCommand["totalBytes"]);
                        // The agent's own percentage is read here, but UpdateFileTransferProgress
                        // works out its own value from the byte counts.
                        float progressPercent = Convert.ToSingle(fileCommand["progressPercent"]);
                        UpdateFileTransferProgress(progressFileId, bytesTransferred, totalBytes);
                    }
                    else if (commandType == "COMPLETE")
                    {
                        // Agent sent: { type, ftId (may be empty), fileId, success }
                        string completedFtId = fileCommand.ContainsKey("ftId") ? fileCommand["ftId"].ToString() : "";
                        string completedFileId = fileCommand["fileId"].ToString();
                        bool success = Convert.ToBoolean(fileCommand["success"]);
                        // completedFtId falls back to an empty string when the key is absent, and
                        // CompleteFileTransfer then falls back to matching by fileId.
                        CompleteFileTransfer(completedFtId, completedFileId, success);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends one message to the agent synchronously. It creates a named pipe server under
        /// GlobalConf.windowNameIPC that accepts a single client, blocks until the agent connects,
        /// writes the text followed by a NUL terminator, and waits until the agent has read
        /// everything. Called from a click handler, it holds the UI thread for all of that time.
        /// </summary>
        public static void SendToAgent(string msg)
        {
            NamedPipeServerStream stream = new NamedPipeServerStream(GlobalConf.windowNameIPC, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
            StreamReader reader = new StreamReader(stream);
            // Blocks with no timeout. If the agent never connects to this pipe name, the caller
            // never returns.
            stream.WaitForConnection();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(msg);
            // The NUL character marks the end of the message for the reader, because the pipe is
            // in byte mode and has no message boundaries.
            writer.Write('\0');
            writer.Flush();
            // Waits until the agent has read all written bytes before disposing, so that closing
            // the pipe does not cut the message short.
            stream.WaitForPipeDrain();
            stream.Dispose();
        }

        /// <summary>
        /// Same protocol as SendToAgent, run on a thread-pool thread so an awaiting UI handler
        /// stays responsive while the agent connects. Any exception is caught inside, so the
        /// returned task completes normally even when the send fails.
        /// </summary>
        public static async Task SendToAgentAsync(string msg)
        {
            // The blocking WaitForConnection and WaitForPipeDrain calls run inside Task.Run, off
            // the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    using (NamedPipeServerStream stream = new NamedPipeServerStream(
                        GlobalConf.windowNameIPC,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte))
                    {
                        stream.WaitForConnection();
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            writer.Write(msg);
                            writer.Write('\0');
                            writer.Flush();
                            stream.WaitForPipeDrain();
                        }
                    }
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Wraps a tool id and a payload string in the envelope the agent expects and sends it
        /// synchronously. For example, (3, "PAUSE_SCREEN_SHARING") is sent as
        /// {"toolId":3,"data":{"result":"","data":"PAUSE_SCREEN_SHARING"}}. File-transfer callers
        /// pass JSON text as reqData, so it ends up serialized twice inside the envelope.
        /// </summary>
        public static void SendCommandsToAgent(int toolId, string reqData)
        {


            var dataToSend = new
            {
                toolId = toolId,
                data = new
                {
                    result = "",
                    data = reqData
                }
            };
            MainWindow.SendToAgent(Newtonsoft.Json.JsonConvert.SerializeObject(dataToSend));
        }

        /// <summary>
        /// Async twin of SendCommandsToAgent. It builds the identical envelope and awaits the
        /// off-thread pipe send.
        /// </summary>
        public static async Task SendCommandsToAgentAsync(int toolId, string reqData)
        {

            var dataToSend = new
            {
                toolId = toolId,
                data = new
                {
                    result = "",
                    data = reqData
                }
            };
            await MainWindow.SendToAgentAsync(Newtonsoft.Json.JsonConvert.SerializeObject(dataToSend));
        }

        /// <summary>
        /// Turns the command line into session settings, names the window and the pipe, fills the
        /// header texts, enforces one window per session through a global mutex, binds the lists
        /// and places the window at the top right. Without arguments, or when none parse into
        /// settings, the app shuts down. The whole body is wrapped in a try, so a throw partway
        /// through leaves the remaining setup undone.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {

            try
            {
                // Element 0 is the executable path, so the settings start at index 1.
                string[] appArgs = Environment.GetCommandLineArgs();

                if (appArgs.Length > 1)
                {
                    // Arguments are read as "-key value" pairs. For example, "-sessionId 42
                    // -techName Sam" stores sessionId=42 and techName=Sam. Substring(1) removes
                    // only the first character of each key, whatever that character is.
                    for (int i = 1; i < appArgs.Length; i += 2)
                    {
                        // A trailing key with no value after it is skipped, so an odd number of
                        // arguments loses the last one.
                        if (appArgs.Length > i + 1)
                            GlobalConf.sessionParamsDict.Add(appArgs[i].Substring(1), appArgs[i + 1]);
                    }

                    if (GlobalConf.sessionParamsDict.Count > 0)
                    {
                        // The window title and the pipe name are built only when all four
                        // identifying keys are present. Otherwise GlobalConf keeps whatever values
                        // it already had.
                        if (GlobalConf.sessionParamsDict.ContainsKey("brandName")
                            && GlobalConf.sessionParamsDict.ContainsKey("productName")
                            && GlobalConf.sessionParamsDict.ContainsKey("liveAgentType")
                            && GlobalConf.sessionParamsDict.ContainsKey("sessionId"))
                        {
                            // For example, brandName B, productName P, liveAgentType L and
                            // sessionId 42 give the title "B_P_L_42_AGENT_UI_WINDOW". The pipe
                            // name built next differs only in its "AGENT_WINDOW" suffix.
                            GlobalConf.windowTitle = GlobalConf.sessionParamsDict["brandName"] + "_"
                                + GlobalConf.sessionParamsDict["productName"] + "_"
                                + GlobalConf.sessionParamsDict["liveAgentType"] + "_"
                                + GlobalConf.sessionParamsDict["sessionId"] + "_"
                                + "AGENT_UI_WINDOW";

                            // SendToAgent and SendToAgentAsync create their pipe server under this
                            // name, so the agent must connect to the same string.
                            GlobalConf.windowNameIPC = GlobalConf.sessionParamsDict["brandName"] + "_"
                                + GlobalConf.sessionParamsDict["productName"] + "_"
                                + GlobalConf.sessionParamsDict["liveAgentType"] + "_"
                                + GlobalConf.sessionParamsDict["sessionId"] + "_"
                                + "AGENT_WINDOW";

                        }

                        // Update Title Bar
                        string brandText = "";
                        if (GlobalConf.sessionParamsDict.ContainsKey("brandName"))
                        {
                            brandText = GlobalConf.sessionParamsDict["brandName"];
                            // Puts a space between the characters of the brand name. For example,
                            // "acme" becomes "a c m e" and then "A C M E" after ToUpper below.
                            brandText = String.Join(" ", brandText.ToCharArray());
                        }

                        // Without a brandName argument the header falls back to the literal
                        // default brand text.
                        brandNameTextVal.Text = brandText.Length > 0 ? brandText.ToUpper() : "IXSAVEL";
                        technicianName.Text = GlobalConf.sessionParamsDict.ContainsKey("techName") ?  GlobalConf.sessionParamsDict["techName"] : "Technician";
                        commandsBtnText.Text = UIText.commandsText;
                        chatBtnText.Text = UIText.chatText;
                        fileTransferBtnText.Text = UIText.fileTransferText;
                        whiteBoardBtnText.Text = UIText.whiteboardText;

                        PauseButton.ToolTip = UIText.pauseScreenSharingText;
                        SettingsButton.ToolTip = UIText.settingsText;
                        Title = GlobalConf.windowTitle;

                        // The "Global\" prefix makes the mutex visible across all sessions on the
                        // machine, so a second copy launched for the same session title finds it
                        // already owned and exits.
                        _instanceMutex = new Mutex(true, @"Global\" + GlobalConf.windowTitle, out bool createdNew);
                        if (!createdNew)
                        {
                            // Clearing the reference keeps Window_Closed from releasing a mutex
                            // this instance does not own, which would throw.
                            _instanceMutex = null;
                            System.Windows.Application.Current.Shutdown();
                            return;
                        }

                        // Bound only after the single-instance check, so an exiting duplicate
                        // never binds its lists.
                        MessagesItemsControl.ItemsSource = Messages;

                        CommandListView.ItemsSource = allCommands;

                        // Runs after the header texts are set, and IsLoaded is true in this
                        // handler, so the position uses the window's measured width.
                        PositionFullWindowAtTopRight();
                    }
                    else
                    {
                        // Arguments were present but none formed a complete key and value pair.
                        System.Windows.Application.Current.Shutdown();
                    }
                }
                else
                {
                    // Started without arguments, so there is no session to serve.
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Releases the mutex on the UI thread that created it in MainWindow_Loaded, because a
        /// mutex can only be released by the thread that owns it.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Close();
        }

        /// <summary>
        /// DragMove is called only for the left button, since it expects that button to be held.
        /// The session info row uses this handler too, so both rows drag the window.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            LaunchSessionEndConfirmation();
        }

        /// <summary>
        /// Asks for confirmation in the separate prompt program. Only exit code 0 ends the session.
        /// The error code 2 from LaunchPromptUIDirectly and any other code keep the session
        /// running.
        /// </summary>
        private void LaunchSessionEndConfirmation()
        {
            try
            {
                // Launch prompt UI with one action:
                // - End Session (ends the screen sharing session)
				int promptRes = LaunchPromptUIDirectly("End Session", "Do you want to stop screen sharing?", 0);

                if (promptRes == 0) // End Session
                {
                    EndScreenSharingSession();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the prompt executable that sits next to this assembly, passing title, message and
        /// optional timeout as arguments, and returns its exit code. It returns 2 when the file is
        /// missing, the process fails to start, the wait times out (the process is then killed) or
        /// anything throws.
        /// </summary>
        private int LaunchPromptUIDirectly(string title, string message, int timeout)
        {
            try
            {
                string executablePath = Assembly.GetExecutingAssembly().Location;
                string executableDir = Path.GetDirectoryName(executablePath);
                // The prompt executable is looked up next to this assembly, not on PATH or in the
                // working directory.
                string promptUIPath = Path.Combine(executableDir, "IxsavelPromptUI.exe");

                if (!File.Exists(promptUIPath))
                {
                    return 2;
                }

                // For example, title "End Session" and message "Stop?" give the arguments "End
                // Session" "Stop?" in quotes. With timeout 30, " 30" is appended, and the wait
                // below becomes 32 seconds.
                string arguments = $"\"{title}\" \"{message}\"";

				if (timeout > 0)
				{
					arguments += $" {timeout}";
				}

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = promptUIPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WorkingDirectory = executableDir
                };

                // With timeout 0 the wait is 300 seconds. Otherwise it is the timeout plus 2
                // seconds, so the prompt can close by itself before it is killed.
                using (Process process = Process.Start(psi))
                {
                    if (process == null)
                    {
                        return 2;
                    }

                    // Wait for process to exit (add timeout buffer of 2 seconds)
                    bool exited = process.WaitForExit((timeout > 0 ? timeout + 2 : 300) * 1000);

                    if (!exited)
                    {
                        // Process didn't exit in time, kill it
                        process.Kill();
                        // A prompt that is still open when the wait ends is killed and counted as
                        // a failure, which keeps the session running.
                        return 2;
                    }

                    // The prompt's own exit code is passed through unchanged, and callers compare
                    // it with 0.
                    return process.ExitCode;
                }
            }
            catch (Exception)
            {
                return 2;
            }
        }

        /// <summary>
        /// Tells the agent to end the session with toolId 5, then closes the window and shuts down
        /// the app. The send is synchronous, so shutdown waits until the agent has connected and
        /// read the message. If the send throws, the app still shuts down.
        /// </summary>
        private void EndScreenSharingSession()
        {
            try
            {
                // Send message to Agent app to end the session
                SendCommandsToAgent(5, "END_SESSION");

                // Close the Agent UI window
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Closing raises Window_Closed, which releases the instance mutex before
                    // Shutdown stops the application.
                    this.Close();
                    Application.Current.Shutdown();
                });
            }
            catch (Exception)
            {
                // If sending fails, still close the window
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Collapses the window to an 80 by 80 icon at the right edge of the work area, 35 pixels
        /// below its top. Any open panel is closed first, and because HideAllPanels wipes the
        /// whiteboard, drawings are lost on minimize.
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            HideAllPanels();
            originalWidth = ActualWidth;
            originalHeight = ActualHeight;

            // Hide full window, show only minimized icon
            MainAndChatContainer.Visibility = Visibility.Collapsed;
            MinimizedIconContent.Visibility = Visibility.Visible;

            // Set window size for the icon
            SizeToContent = SizeToContent.Manual;
            // SizeToContent is switched to Manual first. Otherwise WPF would resize the window to
            // its content and ignore these fixed sizes.
            Width = 80;
            Height = 80;

            Rect workingArea = System.Windows.SystemParameters.WorkArea;
            // Work area right edge 1920 with width 80 gives Left 1840, so the icon sits flush
            // against the right edge.
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Top + 35;
            if (hasUnreadChat)
            {
                MinimizedChatNotificationDot.Visibility = Visibility.Visible;
            }
            else
            {
                MinimizedChatNotificationDot.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Brings back the full window with all panels closed and places it at the top right again.
        /// </summary>
        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Hide minimized icon, show full window
            MinimizedIconContent.Visibility = Visibility.Collapsed;
            MainAndChatContainer.Visibility = Visibility.Visible;

            HideAllPanels();
            // Lets WPF measure the window from its content again, undoing the fixed 80 by 80 size
            // set by Minimize.
            SizeToContent = SizeToContent.WidthAndHeight;
            PositionFullWindowAtTopRight();

            if (hasUnreadChat)
            {
                MinimizedChatNotificationDot.Visibility = Visibility.Visible;
            }
        }

        private void CommandsButton_Click(object sender, RoutedEventArgs e)
        {
            TogglePanel(CommandsPanel, CommandsIndicator);
            MinimizedChatNotificationDot.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opening or closing the chat panel counts as reading, so the unread flag and the tool-bar
        /// dot are cleared either way.
        /// </summary>
        private void ChatButton_Click(object sender, RoutedEventArgs e)
        {
            TogglePanel(ChatPanel, ChatIndicator);
            hasUnreadChat = false;
            ChatNotificationDot.Visibility = Visibility.Collapsed;
        }

        private void FileTransferButton_Click(object sender, RoutedEventArgs e)
        {
            TogglePanel(FileTransferPanel, FileTransferIndicator);
        }

        private void WhiteboardButton_Click(object sender, RoutedEventArgs e)
        {
            TogglePanel(WhiteboardPanel, WhiteboardIndicator);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
        }

        /// <summary>
        /// Shows the given panel and its underline if it was hidden, and otherwise leaves
        /// everything hidden, so a second click on the same tool closes its panel. The hidden state
        /// is read before HideAllPanels runs, because after that call every panel is collapsed.
        /// </summary>
        private void TogglePanel(UIElement panel, UIElement indicator)
        {
            bool isCurrentlyCollapsed = panel.Visibility == Visibility.Collapsed;

            // Always hide all panels first
            HideAllPanels();

            if (isCurrentlyCollapsed)
            {
                // If the clicked panel was NOT visible, show it.
                panel.Visibility = Visibility.Visible;
                indicator.Visibility = Visibility.Visible;
                // Squares off the header's bottom corners so it joins the open panel below, whose
                // own bottom corners are rounded.
                MainContentBorder.CornerRadius = new CornerRadius(8, 8, 0, 0);
            }
        }

        /// <summary>
        /// Collapses all four panels and underlines, restores the header's rounded corners and
        /// closes the settings popup. It also wipes the whiteboard, so every panel switch, minimize
        /// and restore erases the drawing.
        /// </summary>
        private void HideAllPanels()
        {
            CommandsPanel.Visibility = Visibility.Collapsed;
            ChatPanel.Visibility = Visibility.Collapsed;
            FileTransferPanel.Visibility = Visibility.Collapsed;
            WhiteboardPanel.Visibility = Visibility.Collapsed;

            CommandsIndicator.Visibility = Visibility.Collapsed;
            ChatIndicator.Visibility = Visibility.Collapsed;
            FileTransferIndicator.Visibility = Visibility.Collapsed;
            WhiteboardIndicator.Visibility = Visibility.Collapsed;

            // Reset to rounded corners
            MainContentBorder.CornerRadius = new CornerRadius(8);
            SettingsPopup.IsOpen = false;

            // Close any open drawing overlay when hiding panels
            CloseDrawingOverlay();
        }

        /// <summary>
        /// Places the window near the top right of the primary work area. Before the window has
        /// loaded, the call does nothing because ActualWidth is not known yet.
        /// </summary>
        private void PositionFullWindowAtTopRight()
        {
            if (IsLoaded)
            {
                Rect workArea = SystemParameters.WorkArea;
                // Work area right 1920 and window width 460 give Left 1470, which pushes the
                // window 10 pixels past the edge. Top is 35 pixels below the work area top.
                Left = workArea.Right - ActualWidth + 10;
                Top = workArea.Top + 35;
            }
        }

        /// <summary>
        /// The search box uses its own text as a placeholder. The grey hint text is removed on
        /// focus and restored on LostFocus when the box is left blank.
        /// </summary>
        private void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (SearchTextBox.Text == UIText.searchCommandsText)
            {
                SearchTextBox.Text = "";
                SearchTextBox.Foreground = Brushes.Black;
            }
        }

        private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SearchTextBox.Text))
            {
                SearchTextBox.Text = UIText.searchCommandsText;
                SearchTextBox.Foreground = Brushes.Gray;
            }
        }

        /// <summary>
        /// Filters the command list by a case-insensitive substring. Both sides are lowercased, so
        /// the placeholder in any case never acts as a filter.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchText = SearchTextBox.Text.ToLower();

            // Assigning the placeholder text in LostFocus also raises this event, and the check
            // makes that assignment leave the current list alone.
            if (searchText == UIText.searchCommandsText.ToLower())
                return;

            // For example, "lo" keeps "Lock" and "Log off", and an empty box keeps all eight
            // entries. The source becomes a lazy query that is evaluated again whenever the view
            // enumerates it.
            CommandListView.ItemsSource = allCommands.Where(c => c.ToLower().Contains(searchText));
        }

        /// <summary>
        /// Asks for confirmation before running a picked command, then minimizes the window. Panels
        /// are hidden before the dialog appears, so the dialog is shown over the bare header.
        /// </summary>
        private void CommandListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CommandListView.SelectedItem is string command)
            {
                // Clearing the selection raises this event again with null, which the pattern
                // check ignores. It also lets the same command be picked twice in a row.
                CommandListView.SelectedItem = null;
                HideAllPanels();
                if (MessageBox.Show(this, UIText.askCommandExecutionText + "'" + command + "' ?", UIText.confirmActionText, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    ExecuteCommand(command);
                    // Minimize is called directly with null arguments. That works because its body
                    // does not use sender or e.
                    MinimizeButton_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Maps each display name to a process launch. Names with no case do nothing. A launch that
        /// throws shows the error text in a message box.
        /// </summary>
        private void ExecuteCommand(string command)
        {
            try
            {
                switch (command)
                {
                    case "Manage Accounts":
                        Process.Start("control.exe", "userpasswords");
                        break;
                    case "Disc Cleanup":
                        Process.Start("cleanmgr.exe");
                        break;
                    case "Control Panel Settings":
                        Process.Start("control.exe");
                        break;
                    case "System Tools":
                        Process.Start("compmgmt.msc"); // Opens Computer Management
                        break;
                    case "Shutdown":
                        // "/t 0" means no delay, so the machine shuts down (or restarts, below) as
                        // soon as the command is accepted. The confirmation dialog is the only
                        // safeguard.
                        Process.Start("shutdown", "/s /t 0");
                        break;
                    case "Restart":
                        Process.Start("shutdown", "/r /t 0");
                        break;
                    case "Lock":
                        // Calls the LockWorkStation export of user32 through rundll32, giving the
                        // full path to the system copy of rundll32.
                        Process.Start(@"C:\Windows\System32\rundll32.exe", "user32.dll,LockWorkStation");
                        break;
                    case "Log off":
                        Process.Start("shutdown", "/l");
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// The one settings entry toggles remote control. It sends REVOKE_ACCESS or PROVIDE_ACCESS
        /// with toolId 4 and relabels itself with the opposite action.
        /// </summary>
        private void SettingsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem item = SettingsListBox.SelectedItem as ListBoxItem;

            if (item != null)
            {
                // Clearing the selection after the toggle raises this handler again with a null
                // item, which the null check ignores. That is also what lets the entry be clicked
                // repeatedly.
                if (isControlRevoked)
                {
                    SendCommandsToAgent(4, "PROVIDE_ACCESS");
                    item.Content = UIText.revokeControlText;
                    isControlRevoked = false;
                }
                else
                {
                    SendCommandsToAgent(4, "REVOKE_ACCESS");
                    item.Content = UIText.giveControlText;
                    isControlRevoked = true;
                }

                // Reset selection if you want clicks to be repeatable
                SettingsListBox.SelectedItem = null;
                // Close popup
                SettingsPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Toggles screen sharing with toolId 3 and swaps the icon between pause and play images.
        /// The tooltip switches to match. The local flag changes right after the synchronous send
        /// returns.
        /// </summary>
        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (isScreenSharingPaused)
            {
                SendCommandsToAgent(3, "RESUME_SCREEN_SHARING");
                PauseButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("Assets/pause.png", UriKind.Relative));
                isScreenSharingPaused = false;
                PauseButton.ToolTip = UIText.pauseScreenSharingText;
            }
            else
            {
                SendCommandsToAgent(3, "PAUSE_SCREEN_SHARING");
                PauseButtonImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("Assets/play.png", UriKind.Relative));
                isScreenSharingPaused = true;
                PauseButton.ToolTip = UIText.resumeScreenSharingText;
            }
        }

        /// <summary>
        /// Switches the whiteboard tool. Every mode flag is reset first, so exactly one tool is
        /// active afterwards. Select, Text and the three shape tools all leave the canvas in
        /// EditingMode.None and differ only in the flags, while Pencil and Eraser hand control to
        /// the canvas's own ink editing.
        /// </summary>
        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            Button clickedButton = sender as Button;
            if (clickedButton == null || OverlayInkCanvas == null)
                return;

            currentShape = null;
            isTextMode = false;
            isEraserMode = false;
            isSelectingRect = false;

            // Reset first so that the shape tools, which set no mode of their own, also end up in
            // None.
            OverlayInkCanvas.EditingMode = InkCanvasEditingMode.None;

            switch (clickedButton.Name)
            {
                case "SelectToolButton":
                    OverlayInkCanvas.EditingMode = InkCanvasEditingMode.None;
                    break;
                case "PencilToolButton":
                    OverlayInkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                    break;
                case "EraserToolButton":
                    isEraserMode = true;
                    OverlayInkCanvas.EditingMode = InkCanvasEditingMode.EraseByPoint;
                    break;
                case "TextToolButton":
                    isTextMode = true;
                    OverlayInkCanvas.EditingMode = InkCanvasEditingMode.None;
                    break;
                case "LineToolButton":
                    currentShape = "Line";
                    break;
                case "CircleToolButton":
                    currentShape = "Ellipse";
                    break;
                case "SquareToolButton":
                    currentShape = "Rectangle";
                    break;
            }
        }

        /// <summary>
        /// Handles a press on the canvas according to the active tool: text mode drops one text
        /// box, eraser mode removes what is under the pointer, and the select state starts a
        /// rubber-band rectangle. Shape tools only record startPoint here, and MouseMove does the
        /// drawing.
        /// </summary>
        private void OverlayInkCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(OverlayInkCanvas);
            if (isTextMode)
            {
                AddTextAtPoint(startPoint);
                // The text tool is one-shot. With the flag cleared and no shape selected, the next
                // press starts a selection instead of another text box.
                isTextMode = false;
                return;
            }

            if (isEraserMode)
            {
                RemoveElementAt(startPoint);
                return;
            }

            // If no shape selected and not in ink mode → start selection rectangle
			if (currentShape == null && OverlayInkCanvas.EditingMode == InkCanvasEditingMode.None)
            {
                // Selection starts only when no shape tool is active and the canvas is not editing
                // ink itself, which is the state the Select and Text tools leave behind.
                isSelectingRect = true;
                selectionStart = startPoint;

                // The preview is created once per drag. MouseUp removes it and sets it to null, so
                // each selection builds a new rectangle.
                if (selectionPreview == null)
                {
                    selectionPreview = new Rectangle
                    {
                        Stroke = (SolidColorBrush)new BrushConverter().ConvertFrom("#4285F4"),
                        StrokeThickness = 2,
                        StrokeDashArray = new DoubleCollection { 4, 2 },
                        Fill = new SolidColorBrush(Color.FromArgb(20, 66, 133, 244)),
                        IsHitTestVisible = false
                    };
                    OverlayInkCanvas.Children.Add(selectionPreview);
                }

                InkCanvas.SetLeft(selectionPreview, selectionStart.X);
                InkCanvas.SetTop(selectionPreview, selectionStart.Y);
                selectionPreview.Width = 0;
                selectionPreview.Height = 0;
            }
        }

        /// <summary>
        /// While the left button is held, this keeps erasing under the pointer, redraws the shape
        /// being dragged, or stretches the selection rectangle. The checks are ordered, so eraser
        /// mode wins over shape and selection.
        /// </summary>
        private void OverlayInkCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            Point currentPoint = e.GetPosition(OverlayInkCanvas);

            // If eraser mode — remove element directly under cursor
            if (isEraserMode && e.LeftButton == MouseButtonState.Pressed)
            {
                RemoveElementAt(currentPoint);
                return;
            }

            // DRAW SHAPE
            if (e.LeftButton == MouseButtonState.Pressed && currentShape != null)
            {
                // The old preview is removed before a new one is built, so only one preview shape
                // is on the canvas during a drag.
                if (previewShape != null)
                    OverlayInkCanvas.Children.Remove(previewShape);

                // For example, with start (10,20) and pointer at (50,5), a rectangle tool gives a
                // 40 by 15 shape at left 10, top 5. The preview is not hit-testable so it cannot
                // catch the mouse while dragging.
                previewShape = CreateShape(currentShape, startPoint, currentPoint);
                if (previewShape != null)
                {
                    previewShape.Stroke = selectedColor;
                    previewShape.StrokeThickness = currentThickness;
                    previewShape.Fill = Brushes.Transparent;
                    previewShape.IsHitTestVisible = false;
                    OverlayInkCanvas.Children.Add(previewShape);
                }
            }
            // RECT SELECTION
            else if (isSelectingRect && selectionPreview != null)
            {
                // Normalizes the rectangle so dragging left or up works. Start (100,80) and
                // pointer (60,120) give left 60, top 80, width 40 and height 40.
                double x = Math.Min(selectionStart.X, currentPoint.X);
                double y = Math.Min(selectionStart.Y, currentPoint.Y);
                double w = Math.Abs(currentPoint.X - selectionStart.X);
                double h = Math.Abs(currentPoint.Y - selectionStart.Y);

                InkCanvas.SetLeft(selectionPreview, x);
                InkCanvas.SetTop(selectionPreview, y);
                selectionPreview.Width = w;
                selectionPreview.Height = h;
            }
        }

        /// <summary>
        /// Erases at one point. It first looks for a child element (shape or text box) whose box,
        /// grown by 4 pixels on each side, contains the point, and removes only the topmost such
        /// child. Only when no child is hit does it remove every ink stroke whose bounds, grown by
        /// 2 pixels, contain the point.
        /// </summary>
        private void RemoveElementAt(Point p)
        {
            // Child elements (shapes & textboxes)
            for (int i = OverlayInkCanvas.Children.Count - 1; i >= 0; i--)
            {
                var child = OverlayInkCanvas.Children[i] as FrameworkElement;
                if (child != null)
                {
                    double childLeft = InkCanvas.GetLeft(child);
                    double childTop = InkCanvas.GetTop(child);
                    // Elements without Left or Top set report NaN and are treated as if placed at
                    // the origin. A Line, which is never given a position, therefore gets a box
                    // that starts at the canvas origin.
                    if (double.IsNaN(childLeft)) childLeft = 0;
                    if (double.IsNaN(childTop)) childTop = 0;

                    // ActualWidth is 0 before an element has been laid out, so the explicit Width
                    // is used then. An element with neither gets NaN and is skipped.
                    double cw = child.ActualWidth > 0 ? child.ActualWidth : child.Width;
                    double ch = child.ActualHeight > 0 ? child.ActualHeight : child.Height;
                    if (!double.IsNaN(cw) && !double.IsNaN(ch))
                    {
                        Rect childBounds = new Rect(childLeft, childTop, cw, ch);
                        // For example, a 40 by 15 rectangle at (10,5) becomes a hit box from (6,1)
                        // of size 48 by 23.
                        Rect expanded = new Rect(childBounds.X - 4, childBounds.Y - 4, childBounds.Width + 8, childBounds.Height + 8);

                        if (expanded.Contains(p))
                        {
                            OverlayInkCanvas.Children.RemoveAt(i);
                            // Iterating from the end means the most recently added element on top
                            // is erased first, and returning right away keeps the loop index valid
                            // after RemoveAt.
                            return; // remove only one per pass (safe)
                        }
                    }
                }
            }

            // Strokes collection (if any strokes exist in Strokes collection)
            var toRemove = new List<System.Windows.Ink.Stroke>();
            foreach (var stroke in OverlayInkCanvas.Strokes)
            {
                var strokeBounds = stroke.GetBounds();
                // A 2-pixel margin around the stroke bounds. A stroke's bounds are its bounding
                // box, so a point inside a curve's empty middle still erases the stroke.
                Rect expanded = new Rect(strokeBounds.X - 2, strokeBounds.Y - 2, strokeBounds.Width + 4, strokeBounds.Height + 4);
                if (expanded.Contains(p))
                    toRemove.Add(stroke);
            }
            // Strokes are collected first and removed afterwards, because the StrokeCollection
            // cannot be modified while it is being enumerated.
            foreach (var s in toRemove)
                OverlayInkCanvas.Strokes.Remove(s);
        }

        /// <summary>
        /// Ends a press. A dragged shape is kept with its final colour and width, and a selection
        /// rectangle selects intersecting ink strokes through the canvas and marks intersecting
        /// child elements with a blue glow.
        /// </summary>
        private void OverlayInkCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Point currentPoint = e.GetPosition(OverlayInkCanvas);

            // FINALIZE SHAPE
            if (previewShape != null)
            {
                previewShape.Stroke = selectedColor;
                previewShape.StrokeThickness = currentThickness;
                previewShape.Fill = Brushes.Transparent;
                // The finished shape becomes hit-testable, unlike its preview, and the reference
                // is cleared so the next drag starts a new shape instead of replacing this one.
                previewShape.IsHitTestVisible = true;
                previewShape = null;
            }

            // FINALIZE SELECTION RECTANGLE (strokes + shapes intersect)
            if (isSelectingRect && selectionPreview != null)
            {
                double left = InkCanvas.GetLeft(selectionPreview);
                double top = InkCanvas.GetTop(selectionPreview);
                // Built from the preview's final position and size, which MouseMove has already
                // normalized to positive width and height.
                Rect selectionRect = new Rect(left, top, selectionPreview.Width, selectionPreview.Height);

                // Select intersecting ink strokes
                System.Windows.Ink.StrokeCollection toSelect = new System.Windows.Ink.StrokeCollection();
                foreach (var stroke in OverlayInkCanvas.Strokes)
                {
                    Rect strokeBounds = stroke.GetBounds();
                    if (selectionRect.IntersectsWith(strokeBounds))
                    {
                        toSelect.Add(stroke);
                    }
                }

                // Hands the strokes to the InkCanvas's own selection, which shows its selection
                // adorner for them.
                OverlayInkCanvas.Select(toSelect);

                // Select intersecting non-ink children (shapes & textboxes)
                foreach (var child in OverlayInkCanvas.Children.OfType<FrameworkElement>())
                {
                    double childLeft = InkCanvas.GetLeft(child);
                    double childTop = InkCanvas.GetTop(child);
                    double cw = child.ActualWidth > 0 ? child.ActualWidth : child.Width;
                    double ch = child.ActualHeight > 0 ? child.ActualHeight : child.Height;
                    if (double.IsNaN(childLeft)) childLeft = 0;
                    if (double.IsNaN(childTop)) childTop = 0;
                    if (double.IsNaN(cw) || double.IsNaN(ch)) continue;

                    Rect childBounds = new Rect(childLeft, childTop, cw, ch);
                    if (selectionRect.IntersectsWith(childBounds))
                    {
                        // Child elements are not part of the InkCanvas selection, so intersecting
                        // ones are marked with a drop shadow instead, and the rest lose any
                        // earlier mark.
                        child.Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = Color.FromArgb(180, 66, 133, 244),
                            BlurRadius = 6,
                            ShadowDepth = 0
                        };
                    }
                    else
                    {
                        child.Effect = null;
                    }
                }

                // Remove selection preview
                OverlayInkCanvas.Children.Remove(selectionPreview);
                // Cleared so the next press creates a new preview, since this one has just been
                // taken off the canvas.
                selectionPreview = null;
                isSelectingRect = false;
            }
        }

        /// <summary>
        /// Builds a shape spanning p1 to p2. A line keeps the absolute end points, while a
        /// rectangle or ellipse gets the absolute width and height and is positioned at the smaller
        /// X and Y. An unknown name returns null, and callers skip adding it.
        /// </summary>
        private Shape CreateShape(string shapeType, Point p1, Point p2)
        {
            Shape shape = null;

            if (shapeType == "Line")
                shape = new Line { X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y };
            else if (shapeType == "Rectangle")
                shape = new Rectangle() { Width = Math.Abs(p2.X - p1.X), Height = Math.Abs(p2.Y - p1.Y) };
            else if (shapeType == "Ellipse")
                shape = new Ellipse() { Width = Math.Abs(p2.X - p1.X), Height = Math.Abs(p2.Y - p1.Y) };

            // A Line draws from its own X1/Y1 and X2/Y2 coordinates, so it needs no canvas
            // position. The other shapes are positioned at their top-left corner.
            if (shape != null && !(shape is Line))
            {
                double left = Math.Min(p1.X, p2.X);
                double top = Math.Min(p1.Y, p2.Y);
                InkCanvas.SetLeft(shape, left);
                InkCanvas.SetTop(shape, top);
            }

            return shape;
        }

        // Call this when closing the drawing overlay
        private void CloseDrawingOverlay()
        {
            // Clears the whiteboard completely: ink strokes, shapes, text boxes and the selection
            // preview all go, the canvas returns to EditingMode.None and the shape tool is
            // deselected.
            if (OverlayInkCanvas != null)
            {
                OverlayInkCanvas.Strokes.Clear();
                OverlayInkCanvas.Children.Clear();
                OverlayInkCanvas.EditingMode = InkCanvasEditingMode.None;
                currentShape = null;
            }
        }

        /// <summary>
        /// Adds an empty 140 by 28 text box with its top-left corner at the click point and focuses
        /// it, so typing starts at once.
        /// </summary>
        private void AddTextAtPoint(Point point)
        {
            TextBox tb = new TextBox
            {
                Width = 140,
                Height = 28,
                Text = "",
                FontSize = 14,
                Background = Brushes.Transparent,
                Foreground = Brushes.Black,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6),
                AcceptsReturn = false
            };

            // Remove default visual focus border
            tb.FocusVisualStyle = null;

            tb.GotFocus += (s, ev) => tb.BorderBrush = Brushes.Black;
            // The border shows only while the box has focus, so finished text appears borderless
            // on the board.
            tb.LostFocus += (s, ev) => tb.BorderBrush = Brushes.Transparent;

            InkCanvas.SetLeft(tb, point.X);
            InkCanvas.SetTop(tb, point.Y);
            OverlayInkCanvas.Children.Add(tb);
            tb.Focus();
        }

        /// <summary>
        /// Picks a swatch's colour for both drawing paths: selectedColor for shapes and the
        /// canvas's default drawing attributes for new ink. The popup then closes. Existing strokes
        /// and shapes keep their colour.
        /// </summary>
        private void ColorSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Rectangle rect && rect.Fill is SolidColorBrush brush)
            {
                // The swatch's own brush is shared, not copied, and later shapes stroke with that
                // same brush object.
                selectedColor = brush;

                if (OverlayInkCanvas != null)
                    OverlayInkCanvas.DefaultDrawingAttributes.Color = brush.Color;

                if (ColorPickerPopup != null)
                    ColorPickerPopup.IsOpen = false;
            }
        }

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (ColorPickerPopup != null)
            {
                ColorPickerPopup.IsOpen = !ColorPickerPopup.IsOpen;
            }
        }

        /// <summary>
        /// Opens the Windows Forms colour dialog and converts its System.Drawing colour into a WPF
        /// colour, including alpha, for shapes and ink. The popup closes whether or not a colour
        /// was chosen.
        /// </summary>
        private void MoreColorsButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Convert System.Drawing.Color to System.Windows.Media.Color
                System.Windows.Media.Color mediaColor = System.Windows.Media.Color.FromArgb(
                    colorDialog.Color.A,
                    colorDialog.Color.R,
                    colorDialog.Color.G,
                    colorDialog.Color.B);
                selectedColor = new SolidColorBrush(mediaColor);
                if (OverlayInkCanvas != null)
                    OverlayInkCanvas.DefaultDrawingAttributes.Color = mediaColor;
            }
            if (ColorPickerPopup != null)
            {
                ColorPickerPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Removes all ink and all child elements. The shape tool and the colour stay as they were.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            OverlayInkCanvas.Strokes.Clear();
            OverlayInkCanvas.Children.Clear();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        /// <summary>
        /// Enter sends the message. The box does not accept returns, so messages are always a
        /// single line.
        /// </summary>
        private void MessageTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SendMessage();
            }
        }

        /// <summary>
        /// Sends the typed text as chat. Blank text and the unchanged placeholder are ignored. The
        /// message is added locally as "You" before the synchronous pipe send, so it appears even
        /// while the send waits for the agent.
        /// </summary>
        private void SendMessage()
        {
            string messageText = MessageTextBox.Text;
            if (!string.IsNullOrWhiteSpace(messageText) && messageText != UIText.typeYourText)
            {
                AddMessage("You", messageText, true);
                SendCommandsToAgent(1, messageText);
                // The box keeps focus after sending, so it stays empty and does not show the
                // placeholder until focus leaves it.
                MessageTextBox.Text = "";
            }
        }

        /// <summary>
        /// Appends a chat bubble. Local messages are right-aligned in light blue and technician
        /// messages left-aligned in light grey. The timestamp uses the "h:mm tt" format, for
        /// example "3:07 PM", with no date.
        /// </summary>
        private void AddMessage(string author, string text, bool isSentByUser)
        {
            Messages.Add(new ChatMessage
            {
                Author = author,
                Message = text,
                Timestamp = System.DateTime.Now.ToString("h:mm tt"),
                HorizontalAlignment = isSentByUser ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
                Background = isSentByUser ?
                    new SolidColorBrush(Color.FromRgb(225, 245, 254)) : // Light blue
                    new SolidColorBrush(Color.FromRgb(241, 243, 244))   // Light gray
            });

            if (MessageScrollViewer != null)
            {
                // Scrolls the chat to its end so that the newest messages are shown.
                MessageScrollViewer.ScrollToBottom();
            }
        }

        // Handle TextBox placeholder functionality
        private void MessageTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Same placeholder handling as the search box: the hint is removed on focus and put
            // back in grey when the box is left blank.
            if (MessageTextBox.Text == UIText.typeYourText)
            {
                MessageTextBox.Text = "";
                MessageTextBox.Foreground = Brushes.Black;
            }
        }

        private void MessageTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(MessageTextBox.Text))
            {
                MessageTextBox.Text = UIText.typeYourText;
                MessageTextBox.Foreground = Brushes.Gray;
            }
        }

        /// <summary>
        /// Lets the user pick several files at once, starting in the user profile folder. Each
        /// chosen path goes through the same queueing as a dropped file.
        /// </summary>
        private void BrowseFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Multiselect = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            if (openFileDialog.ShowDialog() == true)
            {
                foreach (string filePath in openFileDialog.FileNames)
                {
                    OnFileSelected(filePath);
                }
            }
        }

        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only when files are being dragged. Other data gets no drop
            // effect set here.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
        }

        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// Each dropped path is queued one by one. A dropped folder fails the File.Exists check in
        /// OnFileSelected and is reported as not found.
        /// </summary>
        private void DropArea_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (string file in files)
                {
                    OnFileSelected(file);
                }
            }
        }

        /// <summary>
        /// Queues a local file for a later Send Files: the path goes into _queuedFilePaths and a
        /// "Ready" card is added to the list. Nothing is sent to the agent yet. Adding the same
        /// file twice queues it twice.
        /// </summary>
        private void OnFileSelected(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    MessageBox.Show($"File not found: {filePath}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }

                FileInfo fileInfo = new FileInfo(filePath);
                string fileName = fileInfo.Name;
                // The size is read now for display. Send Files reads it again from disk when it
                // builds the upload request.
                long fileSize = fileInfo.Length;

                // Add to queued files list (don't add to _fileTransferItems yet)
                _queuedFilePaths.Add(filePath);

                // Add to UI list with "Ready" status
                AddFileToTransferList(fileName, fileSize, "Ready", filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error queueing file: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Builds the card for a queued outbound file: icon, name, "size • status" row and a remove
        /// button. The card's Tag holds the file path, not a file id, so the progress, download and
        /// completion updates, which match Tag against FileId, never find these cards.
        /// </summary>
        private void AddFileToTransferList(string fileName, long fileSize, string status, string filePath = "")
        {
            // Invoke keeps the card building on the UI thread even if called from elsewhere. From
            // UI handlers it runs inline.
            this.Dispatcher.Invoke(() =>
            {
                // Create file item container
                Border fileItem = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 12),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Tag = filePath // Store file path for removal
                };

                // Main grid for layout
                Grid mainGrid = new Grid();
                // Three columns: a fixed 48-pixel icon column, a star column for the name and
                // details that takes the rest, and an auto column sized to the remove button.
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Icon container
                Border iconContainer = new Border
                {
                    Width = 40,
                    Height = 40,
                    Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    CornerRadius = new CornerRadius(8),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = GetFileIcon(fileName),
                        FontSize = 20,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    }
                };
                Grid.SetColumn(iconContainer, 0);

                // Info panel
                StackPanel infoPanel = new StackPanel
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 12, 0)
                };

                // File name
                TextBlock fileNameText = new TextBlock
                {
                    Text = fileName,
                    FontSize = 14,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                infoPanel.Children.Add(fileNameText);

                // File details (size and status)
                StackPanel detailsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                TextBlock fileSizeText = new TextBlock
                {
                    Text = FormatFileSize(fileSize),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
                };

                TextBlock dotText = new TextBlock
                {
                    Text = " • ",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
                };

                // UpdateQueuedFilesToUploading finds this status as the last TextBlock of the
                // horizontal details row, so no element may be added after it.
                TextBlock statusText = new TextBlock
                {
                    Text = status,
                    FontSize = 13,
                    Foreground = GetStatusColor(status)
                };

                detailsPanel.Children.Add(fileSizeText);
                detailsPanel.Children.Add(dotText);
                detailsPanel.Children.Add(statusText);
                infoPanel.Children.Add(detailsPanel);

                Grid.SetColumn(infoPanel, 1);

                // Close button (simple X without background)
                Button closeBtn = new Button
                {
                    Content = "✕",
                    FontSize = 18,
                    Width = 32,
                    Height = 32,
                    Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Padding = new Thickness(0),
                    Tag = filePath // Store file path for removal
                };

                // Create rounded button template
                ControlTemplate roundButtonTemplate = new ControlTemplate(typeof(Button));
                // A minimal template is built so the button shows only its content on its
                // background, without the default button chrome and hover highlight.
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
                var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                border.AppendChild(presenter);
                roundButtonTemplate.VisualTree = border;
                closeBtn.Template = roundButtonTemplate;

                // X button hover effect (color only, no background)
                closeBtn.MouseEnter += (s, e) =>
                {
                    closeBtn.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                };

                closeBtn.MouseLeave += (s, e) =>
                {
                    closeBtn.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                };

                // X button click - remove from list
                closeBtn.Click += (s, e) =>
                {
                    try
                    {
                        // Removes the first queued path whose file name matches this card's file,
                        // then takes the card away. Only the name is compared, not the full path.
                        string selectedFileName = Path.GetFileName(filePath);
                        // Remove from queued files
                        string fileToRemove = _queuedFilePaths.FirstOrDefault(fp => Path.GetFileName(fp) == selectedFileName);
                        if (!string.IsNullOrEmpty(fileToRemove))
                        {
                            _queuedFilePaths.Remove(fileToRemove);
                        }

                        // Remove from UI
                        FileTransferListPanel.Children.Remove(fileItem);
                    }
                    catch (Exception)
                    {
                    }
                };

                Grid.SetColumn(closeBtn, 2);

                // Assemble file item
                mainGrid.Children.Add(iconContainer);
                mainGrid.Children.Add(infoPanel);
                mainGrid.Children.Add(closeBtn);
                fileItem.Child = mainGrid;

                // Add to list
                FileTransferListPanel.Children.Add(fileItem);
            });
        }

        /// <summary>
        /// Picks an emoji icon from the lowercased extension, so ".PDF" and ".pdf" match. Files
        /// with no extension or an unlisted one get the default document icon.
        /// </summary>
        private string GetFileIcon(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();

            switch (extension)
            {
                case ".pdf":
                    return "📄";
                case ".doc":
                case ".docx":
                    return "📝";
                case ".xls":
                case ".xlsx":
                    return "📊";
                case ".ppt":
                case ".pptx":
                    return "📊";
                case ".zip":
                case ".rar":
                case ".7z":
                    return "📦";
                case ".png":
                case ".jpg":
                case ".gif":
                case ".jpeg":
                    return "🖼️";
                case ".mp4":
                case ".mkv":
                case ".avi":
                    return "🎬";
                case ".mp3":
                case ".wav":
                    return "🎵";
                case ".txt":
                    return "📃";
                case ".msi":
                case ".exe":
                    return "⚙️";
                case ".ps1":
                case ".vbs":
                case ".bat":
                    return "📜";
                default:
                    return "📄";
            }
        }

        /// <summary>
        /// Chooses a status colour by substring, so decorated texts such as "• Failed" or "•
        /// Downloading..." still match. "Ready", "Downloaded" and any other text fall to grey.
        /// </summary>
        private SolidColorBrush GetStatusColor(string status)
        {
            if (status.Contains("Uploaded") || status.Contains("Completed"))
            {
                return new SolidColorBrush(Color.FromRgb(34, 197, 94)); // Green
            }
            else if (status.Contains("Downloading") || status.Contains("Uploading"))
            {
                return new SolidColorBrush(Color.FromRgb(59, 130, 246)); // Blue
            }
            else if (status.Contains("Failed"))
            {
                return new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red
            }
            else if (status.Contains("File to be Received"))
            {
                return new SolidColorBrush(Color.FromRgb(234, 179, 8)); // Yellow/Orange
            }

            return new SolidColorBrush(Color.FromRgb(100, 116, 139)); // Gray
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the GB unit is reached. For example
        /// 1536 gives "1.5 KB", 5,242,880 gives "5 MB", 1023 gives "1023 B" and 0 gives "0 B". Two
        /// terabytes stay in GB and show as "2048 GB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;

            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }

            // Up to two decimals, with trailing zeros dropped. For example, 1.25 KB shows as "1.25
            // KB" and 2.0 MB as "2 MB".
            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// Builds the card for an incoming file, tagged with its FileId so the progress, download
        /// and completion updates can find it again. It contains a hidden progress row, a "size •
        /// status" row with a Download link while the file waits to be received, and a close button
        /// that declines the transfer.
        /// </summary>
        private void CreateFileTransferUI(FileTransferItem fileItem)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Create file item container
                Border fileCard = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 12),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Tag = fileItem.FileId
                };

                // Main grid
                Grid mainGrid = new Grid();
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Icon
                Border iconContainer = new Border
                {
                    Width = 40,
                    Height = 40,
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(8),
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = GetFileIcon(fileItem.FileName),
                        FontSize = 20,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    }
                };
                Grid.SetColumn(iconContainer, 0);

                // Info panel
                StackPanel infoPanel = new StackPanel
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 12, 0)
                };
                Grid.SetColumn(infoPanel, 1);

                // File name
                TextBlock fileNameText = new TextBlock
                {
                    Text = fileItem.FileName,
                    FontSize = 14,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                infoPanel.Children.Add(fileNameText);

                // Progress bar (initially hidden)
                Grid progressGrid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Visibility = Visibility.Collapsed,
                    Name = $"ProgressGrid_{fileItem.FileId}"
                };

                // Progress is measured on a 0–100 scale, matching the Progress percentage that
                // UpdateFileTransferProgress stores.
                ProgressBar progressBar = new ProgressBar
                {
                    Height = 6,
                    Value = 0,
                    Maximum = 100,
                    Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                    Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(0),
                    Name = $"ProgressBar_{fileItem.FileId}"
                };

                // Sits in the same grid cell as the bar. The negative top margin lifts it above
                // the bar. UpdateFileUIProgress replaces its text with "transferred / size".
                TextBlock progressPercentText = new TextBlock
                {
                    Text = $"0 B / {FormatFileSize(fileItem.FileSize)}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, -20, 0, 0),
                    Name = $"ProgressText_{fileItem.FileId}"
                };

                progressGrid.Children.Add(progressBar);
                progressGrid.Children.Add(progressPercentText);
                infoPanel.Children.Add(progressGrid);

                // Details panel (size and status)
                StackPanel detailsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Name = $"DetailsStack_{fileItem.FileId}" };

                TextBlock fileSizeText = new TextBlock
                {
                    Text = FormatFileSize(fileItem.FileSize),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
                };

                TextBlock dotText = new TextBlock
                {
                    Text = " • ",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
                };

                // The "StatusText_" name prefix lets UpdateFileUIForCompletion find this element
                // by name instead of by position, since links are appended after it.
                TextBlock statusText = new TextBlock
                {
                    Text = fileItem.StatusText,
                    FontSize = 13,
                    Foreground = GetStatusColor(fileItem.StatusText),
                    Name = $"StatusText_{fileItem.FileId}"
                };

                detailsPanel.Children.Add(fileSizeText);
                detailsPanel.Children.Add(dotText);
                detailsPanel.Children.Add(statusText);

                // Add action link for Download (shown when FileToBeReceived)
                if (fileItem.Status == FileTransferStatus.FileToBeReceived)
                {
                    // Added only for files still waiting to be received. The "ActionLink_" prefix
                    // lets UpdateFileUIForCompletion remove it once the transfer ends.
                    TextBlock downloadLink = new TextBlock
                    {
                        Text = "Download",
                        FontSize = 13,
                        FontWeight = System.Windows.FontWeights.Medium,
                        Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246)), // Blue
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Margin = new Thickness(8, 0, 0, 0),
                        Name = $"ActionLink_{fileItem.FileId}",
                        TextWrapping = TextWrapping.NoWrap
                    };

                    downloadLink.MouseEnter += (s, e) =>
                    {
                        downloadLink.Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)); // Darker blue
                    };

                    downloadLink.MouseLeave += (s, e) =>
                    {
                        downloadLink.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246)); // Blue
                    };

                    // The link captures this fileItem, the same object that
                    // ReceiveIncomingFileMetadata added to _fileTransferItems, so what the handler
                    // sets is seen through the list too.
                    downloadLink.MouseLeftButtonDown += (s, e) =>
                    {
                        HandleDownloadClick(fileItem);
                    };

                    detailsPanel.Children.Add(downloadLink);
                }

                infoPanel.Children.Add(detailsPanel);

                // Close button
                Button closeBtn = new Button
                {
                    Content = "✕",
                    FontSize = 14,
                    Width = 24,
                    Height = 24,
                    Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, -4, 0, 0)
                };

				// Same chrome-less button template as the queued-file cards, built separately for
				// this card.
				ControlTemplate roundButtonTemplate = new ControlTemplate(typeof(Button));
				FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
				borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
				borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
				FrameworkElementFactory presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
				presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
				presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
				borderFactory.AppendChild(presenterFactory);
				roundButtonTemplate.VisualTree = borderFactory;
				closeBtn.Template = roundButtonTemplate;

                closeBtn.MouseEnter += (s, e) =>
                {
                    closeBtn.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                };

                closeBtn.MouseLeave += (s, e) =>
                {
                    closeBtn.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                };

                // Closing the card declines the transfer at the agent and drops both the card and
                // the tracked record.
                closeBtn.Click += (s, e) =>
                {
                    HandleCancelDownload(fileItem, fileCard);
                };

                Grid.SetColumn(closeBtn, 2);

                // Assemble card
                mainGrid.Children.Add(iconContainer);
                mainGrid.Children.Add(infoPanel);
                mainGrid.Children.Add(closeBtn);
                fileCard.Child = mainGrid;

                // Add to UI panel
                FileTransferListPanel.Children.Add(fileCard);
            });
        }

        /// <summary>
        /// Marks every card whose status reads exactly "Ready" as "Uploading" in blue. It walks
        /// each card's grid to the first non-empty StackPanel, then to its horizontal details row,
        /// and takes the last TextBlock there as the status.
        /// </summary>
        private void UpdateQueuedFilesToUploading()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Find all file items with "Ready" status and update to "Uploading"
                foreach (var item in FileTransferListPanel.Children.OfType<Border>())
                {
                    Grid grid = item.Child as Grid;
                    if (grid != null)
                    {
                        // The info panel is the only StackPanel directly inside a card's grid, so
                        // the non-empty check picks it.
                        StackPanel infoPanel = grid.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Children.Count > 0);
                        if (infoPanel != null)
                        {
                            var detailsPanel = infoPanel.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Orientation == System.Windows.Controls.Orientation.Horizontal);
                            if (detailsPanel != null)
                            {
                                // Find status text (last TextBlock)
                                var statusText = detailsPanel.Children.OfType<TextBlock>().LastOrDefault();
                                // The exact text match leaves incoming-file cards and cards
                                // already past "Ready" unchanged.
                                if (statusText != null && statusText.Text == "Ready")
                                {
                                    statusText.Text = "Uploading";
                                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246)); // Blue
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same walk as UpdateQueuedFilesToUploading, but moves both "Ready" and "Uploading" cards
        /// to "Uploaded" in green.
        /// </summary>
        private void UpdateQueuedFilesToUploaded()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Find all file items with "Ready" or "Uploading" status and update to "Uploaded"
                foreach (var item in FileTransferListPanel.Children.OfType<Border>())
                {
                    Grid grid = item.Child as Grid;
                    if (grid != null)
                    {
                        StackPanel infoPanel = grid.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Children.Count > 0);
                        if (infoPanel != null)
                        {
                            var detailsPanel = infoPanel.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Orientation == System.Windows.Controls.Orientation.Horizontal);
                            if (detailsPanel != null)
                            {
                                // Find status text (last TextBlock)
                                var statusText = detailsPanel.Children.OfType<TextBlock>().LastOrDefault();
                                if (statusText != null && (statusText.Text == "Ready" || statusText.Text == "Uploading"))
                                {
                                    statusText.Text = "Uploaded";
                                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94)); // Green
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Accepts one incoming file after the user picks a save path. It records the path and
        /// Downloading status, shows the card's progress row, then sends an FT_RESPONSE acceptance
        /// and a START_DOWNLOAD request, both with toolId 2. Cancelling the dialog leaves the file
        /// waiting.
        /// </summary>
        private void HandleDownloadClick(FileTransferItem fileItem)
        {
            try
            {
                // Show native Windows save dialog to let user choose destination
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    FileName = fileItem.FileName,
                    Title = "Choose where to save the file",
                    Filter = "All Files (*.*)|*.*"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    string selectedPath = saveFileDialog.FileName;

                    // Set FilePath on both the clicked item and the matching item in _fileTransferItems
                    fileItem.FilePath = selectedPath;
                    // The card's item is normally this very list entry, so the lookup mostly finds
                    // the same object. It still updates the record if the two ever differ.
                    var trackedItem = _fileTransferItems.FirstOrDefault(f => f.FileId == fileItem.FileId);
                    if (trackedItem != null)
                        trackedItem.FilePath = selectedPath;

                    fileItem.Status = FileTransferStatus.Downloading;
                    if (trackedItem != null)
                        trackedItem.Status = FileTransferStatus.Downloading;

                    // Shows the progress row before any PROGRESS events arrive, so the first
                    // update has a visible bar to fill.
                    UpdateFileUIForDownloading(fileItem);

                    // Send FT_RESPONSE acceptance FIRST so transport has saveDir set before download starts
                    SendFileTransferResponse(fileItem.FtId, true, "");

                    // START_DOWNLOAD carries both ids and the full chosen path, including the file
                    // name the user may have changed in the dialog.
                    var downloadRequest = new
                    {
                        type = "START_DOWNLOAD",
                        ftId = fileItem.FtId,
                        fileId = fileItem.FileId,
                        savePath = selectedPath
                    };
                    MainWindow.SendCommandsToAgent(2, JsonConvert.SerializeObject(downloadRequest));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error choosing save location: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Declines an incoming file with the reason "User canceled", then removes its card and its
        /// record, so later events for that file find no match and are ignored.
        /// </summary>
        private void HandleCancelDownload(FileTransferItem fileItem, Border fileCard)
        {
            try
            {
                // Send cancellation response to Agent
                SendFileTransferResponse(fileItem.FtId, false, "User canceled");

                // Remove the file card from list UI
                FileTransferListPanel.Children.Remove(fileCard);

                // Remove from tracking
                _fileTransferItems.Remove(fileItem);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Answers a transfer offer. accepted is encoded as 1 or 0, and reason is empty on
        /// acceptance. Errors are caught here, so callers go on with their UI changes even if the
        /// send fails.
        /// </summary>
        private void SendFileTransferResponse(string ftId, bool accepted, string reason)
        {
            try
            {
                var response = new
                {
                    type = "FT_RESPONSE",
                    ftId = ftId,
                    accepted = accepted ? 1 : 0,
                    reason = reason
                };

                MainWindow.SendCommandsToAgent(2, JsonConvert.SerializeObject(response));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Switches an incoming file's card into downloading state: the progress row becomes
        /// visible and the last TextBlock of the details row is set to "• Downloading..." in blue.
        /// The card is found by matching its Tag to the FileId.
        /// </summary>
        private void UpdateFileUIForDownloading(FileTransferItem fileItem)
        {
            this.Dispatcher.Invoke(() =>
            {
                foreach (var border in FileTransferListPanel.Children.OfType<Border>())
                {
                    // Only the first card with this FileId is changed, because the loop breaks
                    // right after it.
                    if (border.Tag is string fileId && fileId == fileItem.FileId)
                    {
                        Grid grid = border.Child as Grid;
                        if (grid == null) break;

                        StackPanel infoPanel = grid.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Children.Count > 0);
                        if (infoPanel != null)
                        {
                            // Show progress bar
                            var progressGrid = infoPanel.Children.OfType<Grid>().FirstOrDefault();
                            if (progressGrid != null)
                            {
                                progressGrid.Visibility = Visibility.Visible;
                            }

                            // Update details panel status
                            var detailsPanel = infoPanel.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Orientation == System.Windows.Controls.Orientation.Horizontal);
                            if (detailsPanel != null)
                            {
                                // Find and update status text (last TextBlock is the status)
                                var statusText = detailsPanel.Children.OfType<TextBlock>().LastOrDefault();
                                if (statusText != null)
                                {
                                    statusText.Text = "• Downloading...";
                                    statusText.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                                }
                            }
                        }

                        // Replace tick button with cancel button
                        var buttonStack = grid.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Orientation == System.Windows.Controls.Orientation.Horizontal && Grid.GetColumn(sp) == 2);
                        // Looks for a horizontal StackPanel in the grid's third column. Its
                        // children, if any, are replaced with a close button that cancels the
                        // running transfer.
                        if (buttonStack != null)
                        {
                            buttonStack.Children.Clear();

                            Button closeBtn = new Button
                            {
                                Content = "✕",
                                FontSize = 18,
                                Width = 32,
                                Height = 32,
                                Background = Brushes.Transparent,
                                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                                BorderThickness = new Thickness(0),
                                Cursor = System.Windows.Input.Cursors.Hand
                            };

                            closeBtn.MouseEnter += (s, e) =>
                            {
                                closeBtn.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                            };

                            closeBtn.MouseLeave += (s, e) =>
                            {
                                closeBtn.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                            };

                            // Cancels at the agent by fileId and removes the card. The record
                            // stays in _fileTransferItems with status Downloading.
                            closeBtn.Click += (s, e) =>
                            {
                                // Notify agent to cancel the transfer before removing UI
                                CancelTransferInNative(fileItem.FileId);
                                FileTransferListPanel.Children.Remove(border);
                            };

                            buttonStack.Children.Add(closeBtn);
                        }
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Sends every queued file to the agent as one INITIATE_UPLOAD request (toolId 2) and then
        /// starts tracking them. Each file that still exists gets a new GUID file id. Afterwards
        /// the "Ready" cards read "Uploading" and the queue is emptied. The button is disabled
        /// while this runs so a second click cannot send the same queue again.
        /// </summary>
        private async void SendFiles_Click(object sender, RoutedEventArgs e)
        {
            if (_queuedFilePaths.Count == 0)
            {
                MessageBox.Show("No files to send. Please select files first.", "Info", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                var sendButton = sender as Button;
                if (sendButton != null)
                {
                    // The await below returns to the UI thread, so the button can be disabled here
                    // and re-enabled at the end without a dispatcher.
                    sendButton.IsEnabled = false;
                }

                var files = new List<object>();

                foreach (string filePath in _queuedFilePaths)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePath);
                        if (fileInfo.Exists)
                        {
                            // The file id is generated here and used both in the request and in
                            // the tracked record, and later PROGRESS and COMPLETE events refer to
                            // it.
                            string fileId = Guid.NewGuid().ToString();
                            files.Add(new
                            {
                                fileId = fileId,
                                fileName = fileInfo.Name,
                                fileSize = fileInfo.Length,
                                filePath = filePath,
                                timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (files.Count == 0)
                {
                    MessageBox.Show("No valid files to send.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    if (sendButton != null)
                        sendButton.IsEnabled = true;
                    return;
                }

                // Send to native agent via the async wrapper
                var initiatePayload = new { type = "INITIATE_UPLOAD", files = files };
                // Built by hand in the SendCommandsToAgent envelope shape, with the inner payload
                // serialized separately so data.data is a JSON string. It is awaited through the
                // async sender so the window stays responsive while the agent connects.
                await MainWindow.SendToAgentAsync(JsonConvert.SerializeObject(new
                {
                    toolId = 2,
                    data = new { result = "", data = JsonConvert.SerializeObject(initiatePayload) }
                }));

                // Store metadata for each file item
                foreach (var fileObj in files)
                {
                    // The entries are anonymous objects stored as object, so each one is
                    // round-tripped through JSON into a dictionary to read its fields back.
                    var fileObjJson = JsonConvert.SerializeObject(fileObj);
                    var fileDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(fileObjJson);

                    var fileItem = new FileTransferItem
                    {
                        FileId = fileDict["fileId"].ToString(),
                        FtId = "", // Will be set when agent responds
                        FileName = fileDict["fileName"].ToString(),
                        FileSize = Convert.ToInt64(fileDict["fileSize"]),
                        FilePath = fileDict["filePath"].ToString(),
                        Status = FileTransferStatus.Queued,
                        BytesTransferred = 0,
                        Timestamp = DateTime.Now,
                        Direction = FileTransferDirection.Outbound,
                        Progress = 0
                    };

                    // FtId stays empty on outbound records, because nothing in this window ever
                    // sets it for uploads.
                    _fileTransferItems.Add(fileItem);
                }

                // Update all queued files in the list to "Uploading"
                UpdateQueuedFilesToUploading();

                // Clear the selected files after sending
                _queuedFilePaths.Clear();

                if (sendButton != null)
                {
                    sendButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error sending files: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                var sendButton = sender as Button;
                if (sendButton != null)
                {
                    sendButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Accepts all waiting incoming files into one folder. A single save dialog, pre-filled
        /// with the first file's name, supplies the folder, and each file keeps its own name there.
        /// For each file it sends FT_RESPONSE and START_DOWNLOAD, then reports how many were
        /// started and how many skipped.
        /// </summary>
        private void ReceiveFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get all files that are waiting to be received
                var filesToReceive = _fileTransferItems.Where(f =>
                    f.Status == FileTransferStatus.FileToBeReceived &&
                    f.Direction == FileTransferDirection.Inbound).ToList();

                if (filesToReceive.Count == 0)
                {
                    MessageBox.Show("No files available to receive.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Let user select save location via native dialog
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    FileName = filesToReceive[0].FileName,
                    Title = $"Choose location to save {filesToReceive.Count} file(s)",
                    Filter = "All Files (*.*)|*.*",
                    InitialDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // Only the folder of the chosen path is used. A name typed in the dialog is
                    // discarded.
                    string saveDirectory = System.IO.Path.GetDirectoryName(saveFileDialog.FileName);
                    int successCount = 0;
                    int skippedCount = 0;

                    // Process each file
                    foreach (var fileItem in filesToReceive)
                    {
                        try
                        {
                            // Only the last name segment of the incoming name is used, so the file stays in the chosen folder
                            string localFileName = System.IO.Path.GetFileName(fileItem.FileName ?? "");
                            // GetFileName keeps only the last path segment, so "a\\b\\x.txt"
                            // becomes "x.txt". Names made only of dots and spaces, such as "..",
                            // trim to nothing and are skipped.
                            if (string.IsNullOrWhiteSpace(localFileName) || localFileName.Trim('.', ' ').Length == 0)
                            {
                                skippedCount++;
                                continue;
                            }

                            string fullPath = System.IO.Path.Combine(saveDirectory, localFileName);
                            string resolvedDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fullPath));
                            string baseDirectory = System.IO.Path.GetFullPath(saveDirectory)
                                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                            if (!string.Equals(resolvedDirectory?.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                                    baseDirectory, StringComparison.OrdinalIgnoreCase))
                            {
                                skippedCount++;
                                continue;
                            }

                            // Check if file exists
                            if (System.IO.File.Exists(fullPath))
                            {
                                // Ask user if they want to overwrite
                                var result = MessageBox.Show(
                                    $"File '{fileItem.FileName}' already exists. Overwrite?",
                                    "File Exists",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Question);

                                if (result == MessageBoxResult.No)
                                {
                                    skippedCount++;
                                    continue;
                                }
                            }

                            // Set SavePath and FilePath on both the local item and the matching _fileTransferItems item
                            fileItem.SavePath = fullPath;
                            fileItem.FilePath = fullPath;
                            fileItem.Status = FileTransferStatus.Downloading;

                            // filesToReceive holds references to the list's own items, so this
                            // normally finds fileItem itself.
                            var trackedItem = _fileTransferItems.FirstOrDefault(f => f.FileId == fileItem.FileId);
                            if (trackedItem != null)
                            {
                                trackedItem.FilePath = fullPath;
                                trackedItem.Status = FileTransferStatus.Downloading;
                            }

                            // The card switches to downloading before the agent is told, so the
                            // progress row is visible when the first PROGRESS event arrives.
                            UpdateFileUIForDownloading(fileItem);

                            // Send FT_RESPONSE acceptance FIRST so transport has saveDir set before download starts
                            SendFileTransferResponse(fileItem.FtId, true, "");

                            // Then send START_DOWNLOAD to native agent
                            var downloadRequest = new
                            {
                                type = "START_DOWNLOAD",
                                ftId = fileItem.FtId,
                                fileId = fileItem.FileId,
                                savePath = fullPath
                            };
                            MainWindow.SendCommandsToAgent(2, JsonConvert.SerializeObject(downloadRequest));
                            successCount++;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Counts only files whose requests were sent. A file whose step threw is
                    // counted neither as started nor as skipped.
                    string message = $"Initiated download for {successCount} file(s) to:\n{saveDirectory}";
                    if (skippedCount > 0)
                    {
                        message += $"\nSkipped {skippedCount} file(s)";
                    }

                    MessageBox.Show(message, "Download Started", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initiating file downloads: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Sends an INITIATE_UPLOAD request built from tracked records rather than from queued
        /// paths. Unlike Send Files it sends synchronously and includes no timestamp.
        /// </summary>
        private void SendFileMetadataToNative(List<FileTransferItem> files)
        {
            try
            {
                var fileDataList = files.Select(f => new
                {
                    fileId = f.FileId,
                    filePath = f.FilePath,
                    fileName = f.FileName,
                    fileSize = f.FileSize
                }).ToList();

                var uploadRequest = new
                {
                    type = "INITIATE_UPLOAD",
                    files = fileDataList
                };

                MainWindow.SendCommandsToAgent(2, JsonConvert.SerializeObject(uploadRequest));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error sending file metadata: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Sends ACCEPT_DOWNLOAD with the record's ids and its FilePath as the save path, so
        /// FilePath must already hold the destination.
        /// </summary>
        private void SendDownloadRequestToNative(FileTransferItem fileItem)
        {
            try
            {
                var downloadInfo = new
                {
                    type = "ACCEPT_DOWNLOAD",
                    fileId = fileItem.FileId,
                    ftId = fileItem.FtId,
                    savePath = fileItem.FilePath
                };

                MainWindow.SendCommandsToAgent(2, JsonConvert.SerializeObject(downloadInfo));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error requesting download: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Asks the agent to stop the transfer with this fileId, using toolId 2. Failures are
        /// caught and produce no message.
        /// </summary>
        private void CancelTransferInNative(string fileId)
        {
            try
            {
                var cancelInfo = new
                {
                    type = "CANCEL_TRANSFER",
                    fileId = fileId
                };

                MainWindow.SendCommandsToAgent(2, JsonConvert.SerializeObject(cancelInfo));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores a PROGRESS event on the matching record and redraws its card. It computes its own
        /// percentage from the two byte counts, and a totalBytes of 0 gives 0 percent. Events for
        /// unknown file ids are ignored.
        /// </summary>
        public void UpdateFileTransferProgress(string fileId, long bytesTransferred, long totalBytes)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Matches by FileId only. If several records share the id, the first one is
                // updated.
                var fileItem = _fileTransferItems.FirstOrDefault(f => f.FileId == fileId);
                if (fileItem != null)
                {
                    fileItem.BytesTransferred = bytesTransferred;
                    // Keep the already-known declared file size; only fill it in when unknown.
                    if (totalBytes > 0 && fileItem.FileSize == 0)
                    {
                        fileItem.FileSize = totalBytes;
                    }

                    // For example, 512 of 2048 bytes gives 25, and the progress bar uses a 0–100
                    // scale.
                    float progressPercent = totalBytes > 0 ? (float)bytesTransferred / totalBytes * 100f : 0f;
                    fileItem.Progress = progressPercent;
                    // Show "bytesTransferred / fileSize" so the label stays stable
                    UpdateFileUIProgress(fileItem);
                }
            });
        }

		/// <summary>
		/// Moves the card's progress bar to the record's percentage and sets the label to
		/// "transferred / size". The card is found by Tag; a card without the expected grid, info
		/// panel or progress row is skipped, as is a FileId with no card.
		/// </summary>
		private void UpdateFileUIProgress(FileTransferItem fileItem)
		{
			foreach (var border in FileTransferListPanel.Children.OfType<Border>())
			{
				if (border.Tag is string fileId && fileId == fileItem.FileId)
				{
					Grid grid = border.Child as Grid;
					if (grid == null) break;

					StackPanel infoPanel = grid.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Children.Count > 0);
					if (infoPanel == null) break;

					var progressGrid = infoPanel.Children.OfType<Grid>().FirstOrDefault();
					if (progressGrid == null) break;

					var progressBar = progressGrid.Children.OfType<ProgressBar>().FirstOrDefault();
					if (progressBar != null)
					{
						progressBar.Value = fileItem.Progress;
					}

					var progressPercentText = progressGrid.Children.OfType<TextBlock>().FirstOrDefault();
					if (progressPercentText == null) break;
					// For example, 512 transferred of a 2048-byte file shows "512 B / 2 KB".
					progressPercentText.Text = FormatFileSize(fileItem.BytesTransferred) + " / " + FormatFileSize(fileItem.FileSize);
					break;
				}
			}
		}

        /// <summary>
        /// Records a COMPLETE event: the status becomes Completed or Failed, the card is updated
        /// and, for incoming files, a message box reports the result with the save location. The
        /// record is matched by a non-empty ftId first and by fileId when that finds nothing.
        /// </summary>
        public void CompleteFileTransfer(string ftId, string fileId, bool success)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Try matching by a non-empty ftId first; if not found, try by fileId
                var fileItem = string.IsNullOrEmpty(ftId) ? null : _fileTransferItems.FirstOrDefault(f => f.FtId == ftId);
                if (fileItem == null)
                {
                    fileItem = _fileTransferItems.FirstOrDefault(f => f.FileId == fileId);
                }
                if (fileItem != null)
                {
                    // A successful transfer is also counted as fully transferred by setting
                    // BytesTransferred to the declared size.
                    fileItem.Status = success ? FileTransferStatus.Completed : FileTransferStatus.Failed;
                    if (success)
                        fileItem.BytesTransferred = fileItem.FileSize;

                    UpdateFileUIForCompletion(fileItem, success);

                    // Only incoming files get the message box. Outbound completions change the
                    // record and any matching card silently.
                    if (fileItem.Direction == FileTransferDirection.Inbound)
                    {
                        if (success)
                        {
                            string savedPath = string.IsNullOrEmpty(fileItem.FilePath) ? "(path not available)" : fileItem.FilePath;
                            MessageBox.Show($"File '{fileItem.FileName}' downloaded successfully!\nLocation: {savedPath}", "Download Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show($"File '{fileItem.FileName}' download failed.", "Download Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Turns a finished incoming card into its final state: the progress row is hidden, the
        /// Download link removed and the status set to green "Downloaded" with a View File link, or
        /// to red "Failed". The elements are found by their name prefixes, so the links added
        /// earlier don't change which one is found.
        /// </summary>
        private void UpdateFileUIForCompletion(FileTransferItem fileItem, bool success)
        {
            foreach (var border in FileTransferListPanel.Children.OfType<Border>())
            {
                if (border.Tag is string fileId && fileId == fileItem.FileId)
                {
                    Grid grid = border.Child as Grid;
                    if (grid == null) break;

                    StackPanel infoPanel = grid.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Children.Count > 0);
                    if (infoPanel == null) break;

                    var progressGrid = infoPanel.Children.OfType<Grid>().FirstOrDefault();
                    if (progressGrid != null)
                    {
                        progressGrid.Visibility = Visibility.Collapsed;
                    }

                    var detailsPanel = infoPanel.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Orientation == System.Windows.Controls.Orientation.Horizontal);
                    if (detailsPanel == null) break;

                    // Remove action link if it exists
                    var actionLink = detailsPanel.Children.OfType<TextBlock>().FirstOrDefault(tb => tb.Name != null && tb.Name.StartsWith("ActionLink_"));
                    // The Download link is removed on both success and failure, so a finished
                    // transfer cannot be started again from its card.
                    if (actionLink != null)
                    {
                        detailsPanel.Children.Remove(actionLink);
                    }

                    // Found by name instead of position, because the last TextBlock of the row may
                    // be a link.
                    var statusText = detailsPanel.Children.OfType<TextBlock>().FirstOrDefault(tb => tb.Name != null && tb.Name.StartsWith("StatusText_"));
                    if (statusText == null) break;

                    if (success)
                    {
                        statusText.Text = "Downloaded";
                        statusText.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));

                        // Add "View File" link for successfully transferred files
                        TextBlock viewFileLink = new TextBlock
                        {
                            Text = "View File",
                            FontSize = 13,
                            FontWeight = System.Windows.FontWeights.Medium,
                            Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94)), // Green
                            Cursor = System.Windows.Input.Cursors.Hand,
                            Margin = new Thickness(8, 0, 0, 0),
                            Name = $"ViewFileLink_{fileItem.FileId}",
                            TextWrapping = TextWrapping.NoWrap
                        };

                        viewFileLink.MouseEnter += (s, e) =>
                        {
                            viewFileLink.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74)); // Darker green
                        };

                        viewFileLink.MouseLeave += (s, e) =>
                        {
                            viewFileLink.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94)); // Green
                        };

                        viewFileLink.MouseLeftButtonDown += (s, e) =>
                        {
                            try
                            {
                                // Get the actual file path from the stored item
                                var fileItemRecord = _fileTransferItems.FirstOrDefault(f => f.FileId == fileItem.FileId);
                                // The record is looked up again at click time, so the path shown
                                // is the current one. A record removed since then gives the "not
                                // found" message.
                                if (fileItemRecord == null)
                                {
                                    MessageBox.Show($"File information not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }

                                string fullPath = fileItemRecord.FilePath;
                                if (string.IsNullOrEmpty(fullPath))
                                {
                                    MessageBox.Show($"File path is not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }

                                if (!File.Exists(fullPath))
                                {
                                    MessageBox.Show($"File not found at: {fullPath}", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }

                                // Open folder in Windows Explorer and highlight the file
                                Process.Start("explorer.exe", $"/select,\"{fullPath}\"");
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show($"Error opening file location: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        };

                        detailsPanel.Children.Add(viewFileLink);
                    }
                    else
                    {
                        statusText.Text = "Failed";
                        statusText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Starts tracking a file the agent offers. It adds an inbound record in the
        /// FileToBeReceived state with no save path yet, and a card with a Download link. A
        /// repeated offer with the same fileId adds a second record and card, and lookups by FileId
        /// then hit the first.
        /// </summary>
        public void ReceiveIncomingFileMetadata(string ftId, string fileName, long fileSize, string fileId)
        {
            // Called when agent sends metadata of a file to download
            this.Dispatcher.Invoke(() =>
            {
                var fileItem = new FileTransferItem
                {
                    FileId = fileId,
                    FtId = ftId,
                    FileName = fileName,
                    FileSize = fileSize,
                    FilePath = "", // Will be set when user selects save location
                    Status = FileTransferStatus.FileToBeReceived,
                    BytesTransferred = 0,
                    Timestamp = DateTime.Now,
                    Direction = FileTransferDirection.Inbound,
                    Progress = 0
                };

                // The record is added to the list before the card is built, so the Download link
                // and Receive Files see the same object.
                _fileTransferItems.Add(fileItem);

                // Add UI card with file metadata but no save location yet
                CreateFileTransferUI(fileItem);
            });
        }

        /// <summary>
        /// Sets the card's last details TextBlock to the record's StatusText and colours it by
        /// status: green for Completed, red for Failed, and blue for any other status.
        /// </summary>
        private void UpdateFileUI(FileTransferItem fileItem)
        {
            // Find and update the file item in UI
            foreach (var border in FileTransferListPanel.Children.OfType<Border>())
            {
                if (border.Tag is string fileId && fileId == fileItem.FileId)
                {
                    Grid grid = border.Child as Grid;
                    if (grid == null) break;

                    StackPanel infoPanel = grid.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Children.Count > 0);
                    if (infoPanel == null) break;

                    var detailsPanel = infoPanel.Children.OfType<StackPanel>().FirstOrDefault(sp => sp.Orientation == System.Windows.Controls.Orientation.Horizontal);
                    if (detailsPanel == null) break;

                    var statusText = detailsPanel.Children.OfType<TextBlock>().LastOrDefault();
                    if (statusText == null) break;

                    // For Downloading, StatusText is an empty string, so the status line shows no
                    // text.
                    statusText.Text = fileItem.StatusText;

                    if (fileItem.Status == FileTransferStatus.Completed)
                    {
                        statusText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    }
                    else if (fileItem.Status == FileTransferStatus.Failed)
                    {
                        statusText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    }
                    else
                    {
                        statusText.Foreground = new SolidColorBrush(Color.FromRgb(29, 155, 240));
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Tracks one transfer in either direction: its two ids, name, declared size, local path,
        /// status, direction and byte progress. FileId ties it to a card's Tag, and FtId pairs it
        /// with the agent's transfer offer.
        /// </summary>
        public class FileTransferItem
        {
            public string FileId { get; set; }
            public string FileName { get; set; }
            public long FileSize { get; set; }
            public float Progress { get; set; }
            public FileTransferStatus Status { get; set; }
            public FileTransferDirection Direction { get; set; }
            public string FtId { get; set; }
            public string FilePath { get; set; }
            public string SavePath { get; set; }
            public DateTime Timestamp { get; set; }
            public long BytesTransferred { get; set; }
            
            /// <summary>
            /// Short status label for the card. Queued, Uploaded and Failed carry a leading bullet,
            /// Ready and FileToBeReceived do not, and Downloading and unlisted states give an empty
            /// string.
            /// </summary>
            public string StatusText
            {
                get
                {
                    switch (Status)
                    {
                        case FileTransferStatus.Ready:
                            return "Ready";
                        case FileTransferStatus.Queued:
                            return "• Queued";
                        case FileTransferStatus.Uploaded:
                            return "• Uploaded";
                        case FileTransferStatus.FileToBeReceived:
                            return "File to be Received";
                        case FileTransferStatus.Downloading:
                            // Empty while downloading, because the progress row carries the
                            // information.
                            return "";
                        case FileTransferStatus.Completed:
                            return "Downloaded";
                        case FileTransferStatus.Failed:
                            return "• Failed";
                        default:
                            return "";
                    }
                }
            }

            /// <summary>
            /// Uses the default float formatting. For example, 25 gives "25%" and 33.333332 gives
            /// "33.333332%".
            /// </summary>
            public string ProgressText => $"{Progress}%";
            
            /// <summary>
            /// Only a downloading transfer shows a progress bar.
            /// </summary>
            public bool ShowProgressBar => Status == FileTransferStatus.Downloading;
            
            public bool ShowDownloadButton => Status == FileTransferStatus.FileToBeReceived && Direction == FileTransferDirection.Inbound;
            
            public bool ShowViewFileButton => Status == FileTransferStatus.Completed && Direction == FileTransferDirection.Inbound;
            
            /// <summary>
            /// A remove button is offered for failed transfers of either direction, and for
            /// completed ones only when outbound.
            /// </summary>
            public bool ShowRemoveButton => Status == FileTransferStatus.Failed || (Status == FileTransferStatus.Completed && Direction == FileTransferDirection.Outbound);
        }

        /// <summary>
        /// Managed view of the native COPYDATASTRUCT: a pointer-sized user value, a byte count and
        /// a pointer to the data. The field order and types must match the native struct, since
        /// Marshal.PtrToStructure copies the fields by layout. WndProc reads only cbData and
        /// lpData.
        /// </summary>
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
    }
}
