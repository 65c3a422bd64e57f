using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CorelAiLayout;

namespace MiroZa
{
    partial class MainWindow : Window
    {
        const double ChatNarrow = 340;
        const int LowCredits = 30;
        const int CrAll = 30;        // two designs (body + sleeves, or upper + lower)
        const int CrVector = 10;
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "RushLayoutDeskAgent";

        // ---- the AutoLayout page
        DockPanel rootDock;
        Grid midGrid;
        FrameworkElement secHeader, secPattern, secOrders, secDetail, secChat, secLog;
        StackPanel titleHost;
        TextBlock kickerName, statusText, dot, activity;
        Button startStop, pinBtn, archiveBtn;
        Robot robot;
        Panel stats, chips, actions;
        ContentControl userHost, creditsHost;
        TextBlock patLabel, patternText, patFiles, ordersHead, orderCount;
        ListBox list;
        TextBox log, fixText;
        TextBlock detailTitle, detailInfo, pillText, avatarText, clientName, clientMail, mockEmpty, prevEmpty;
        Border pill, avatar;
        Image mockImg, prevImg;
        Button bCdr, bYes, bNo, bUnqueue, bOk, bRedo, bFix, bVec, bResend;
        bool showArchive, syncing, sfxReady, stayOnTop, disassembled, widgetHidden, quitting, gateOpen;
        DateTime lastSync = DateTime.MinValue;
        int lastWorking, lastNeedYou, lastDone;
        readonly List<WidgetWindow> widgets = new List<WidgetWindow>();
        FloatLogo floatLogo;
        System.Windows.Forms.NotifyIcon tray;
        readonly Dictionary<string, KeyValuePair<DateTime, ImageSource>> thumbs = new Dictionary<string, KeyValuePair<DateTime, ImageSource>>();
        readonly List<Action> relabels = new List<Action>();

        // ---- the left menu and its pages
        static ControlTemplate menuTpl;
        static Style menuItemStyle, menuSepStyle;
        readonly List<Button> menuItems = new List<Button>();
        readonly Dictionary<string, Border> menuBars = new Dictionary<string, Border>();
        readonly Dictionary<string, TextBlock> menuGlyphs = new Dictionary<string, TextBlock>(), menuTexts = new Dictionary<string, TextBlock>();
        string page = "auto";
        UIElement pageAuto, pageDg, pageFont, pageRbg;
        ContentControl pageHost;

        // ---- the Photoshop panel bridge
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, string> cepIds = new System.Runtime.CompilerServices.ConditionalWeakTable<object, string>();
        readonly Dictionary<string, WeakReference> cepById = new Dictionary<string, WeakReference>();
        int cepNext;

        // ---- the desk-order chat
        Border chatCard;
        StackPanel chatList;
        ScrollViewer chatScroll;
        TextBox chatInput;
        TextBlock accountLine;
        Button backBtn, freshBtn, langBtn, chatSizeBtn;
        bool chatBig, chatPinned;
        Panel chatChoices;                      // the newest row of choice buttons
        readonly List<Border> chatBubbles = new List<Border>();
        Action<string> onChatText, onChatImage;  // what a typed line / a picture answers now
        static Brush goldShine;
        readonly List<DeskStep> dkSteps = new List<DeskStep>();
        readonly Dictionary<string, string> dkJobs = new Dictionary<string, string>();   // followed job id -> last status said
        readonly List<string[]> dkLogos = new List<string[]>();                          // { file, spot }
        readonly List<string> dkDetails = new List<string>();
        string dkGarment = "", dkApp = "corel", dkMode = "", dkParts = "all", dkLayer = "none", dkVector = "none",
               dkTeam = "", dkClient = "", dkMockup = "", dkPendingLogo = "";

        // ---- the Design Grabber, Font and Remove-background pages
        Image dgIn, dgOut;
        TextBlock dgInEmpty, dgOutEmpty, dgStatus;
        TextBox dgPrompt;
        string dgInFile = "", dgOutFile = "";
        readonly List<Button> dgButtons = new List<Button>();
        Image fontIn, rbIn, rbOut;
        TextBlock fontInEmpty, fontStatus, fontDone, fontCoverLine, rbInEmpty, rbOutEmpty, rbStatus, rbCoverLine;
        Border fontCover, rbCover;
        RadioButton fontStd, fontExt;
        Button fontGo, fontSave, fontInstall, rbGo, rbOpen, rbSave;
        string fontInFile = "", fontOutFile = "", rbInFile = "", rbOutFile = "";

        public MainWindow(bool minimized) { throw new NotImplementedException("issue 3"); }
        UIElement BuildAutoLayout() { throw new NotImplementedException("issue 3"); }

        void AddBubble(string text, string imagePath, bool mine) { throw new NotImplementedException("issue 3"); }
        void Choices(params object[] labelAndAction) { throw new NotImplementedException("issue 3"); }
        void Ask(Action<string> onText, Action<string> onImage = null) { throw new NotImplementedException("issue 3"); }
        void SendChatText() { throw new NotImplementedException("issue 3"); }
        void GotChatImage(string path) { throw new NotImplementedException("issue 3"); }
        void PickChatImage() { throw new NotImplementedException("issue 3"); }
        void PasteChatImage() { throw new NotImplementedException("issue 3"); }
        string DroppedImage(DragEventArgs e) { throw new NotImplementedException("issue 3"); }
        void DeskStart() { throw new NotImplementedException("issue 3"); }
        void DeskWelcome() { throw new NotImplementedException("issue 3"); }
        void DeskAskLogin() { throw new NotImplementedException("issue 3"); }
        void DeskAccountClick() { throw new NotImplementedException("issue 3"); }
        void DeskSyncAccount() { throw new NotImplementedException("issue 3"); }
        void ShowAccount() { throw new NotImplementedException("issue 3"); }

        void Note(string title, string message, bool error) { throw new NotImplementedException("issue 3"); }
        bool Confirm(string title, string message, string okText, string cancelText, Color accent) { throw new NotImplementedException("issue 3"); }
        void FailedRun(string title, string error) { throw new NotImplementedException("issue 3"); }
        static ImageSource LoadChatImage(string file, int decodeWidth) { throw new NotImplementedException("issue 3"); }
        UIElement Lettering(string text, double size, Color c, double depth) { throw new NotImplementedException("issue 3"); }
        bool InToday(Job j) { throw new NotImplementedException("issue 3"); }
        void ShowSettings() { throw new NotImplementedException("issue 3"); }
        void ShowUpdateButton() { throw new NotImplementedException("issue 3"); }
        void ShowUpdateGate(Updater.Info info, bool fromBackgroundCheck) { throw new NotImplementedException("issue 3"); }
        void ShowWhatsNew() { throw new NotImplementedException("issue 3"); }
        void ApplyBubbleOn() { throw new NotImplementedException("issue 3"); }

        UIElement DesignGrabberPage() { throw new NotImplementedException("issue 3"); }
        void PickDgInput() { throw new NotImplementedException("issue 3"); }
        void ChangeColor() { throw new NotImplementedException("issue 3"); }
        void DgWait(bool on, string text) { throw new NotImplementedException("issue 3"); }
        void ShowLayerStack(List<string> files) { throw new NotImplementedException("issue 3"); }
    }
}
