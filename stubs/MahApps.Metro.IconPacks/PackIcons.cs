// Stand-in for MahApps.Metro.IconPacks: each PackIcon control shows the name of its Kind in place of the glyph.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks
{
    public abstract class PackIconControl<TKind> : Control where TKind : struct, Enum
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(TKind), typeof(PackIconControl<TKind>));

        public TKind Kind
        {
            get => (TKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected PackIconControl()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Kind)) { RelativeSource = RelativeSource.TemplatedParent });
            var box = new FrameworkElementFactory(typeof(Viewbox));
            box.AppendChild(text);
            Template = new ControlTemplate(GetType()) { VisualTree = box };
        }
    }

    public class PackIconEntypo : PackIconControl<PackIconEntypoKind>
    {
    }

    public enum PackIconEntypoKind
    {
        AddToList,
        ArrowLeft,
        ChevronDown,
        ChevronLeft,
        ChevronRight,
        Cycle,
        Eye,
        Magnifier,
        MinusCircled,
        Network,
        New,
        Text,
        TextDocument,
        TextDocumentInverted,
        ZoomIn
    }

    public class PackIconFontAwesome : PackIconControl<PackIconFontAwesomeKind>
    {
    }

    public enum PackIconFontAwesomeKind
    {
        CheckCircleSolid,
        CogSolid,
        CommentSolid,
        CommentsSolid,
        FileDownloadSolid,
        FolderOpenRegular,
        KeySolid,
        SaveSolid,
        UnlockAltSolid
    }

    public class PackIconMaterial : PackIconControl<PackIconMaterialKind>
    {
    }

    public enum PackIconMaterialKind
    {
        None,
        Account,
        AccountMultiple,
        AccountMultipleCheck,
        AccountSchoolOutline,
        AirplaneTakeoff,
        Alert,
        AlertCircle,
        AlertCircleOutline,
        ArrowDown,
        ArrowUp,
        AttendanceLogout,
        Bank,
        Bell,
        Briefcase,
        Calendar,
        CameraEnhance,
        Cancel,
        CancelCircle,
        CancelCircleOutline,
        CarDoor,
        Cash,
        Check,
        CheckAll,
        CheckBold,
        CheckOutline,
        CheckboxBlankCircleOutline,
        CheckboxBlankOutline,
        CheckboxMarkedCircleOutline,
        CheckboxMarkedOutline,
        CheckboxMultipleMarked,
        CheckboxMultipleMarkedCircleOutline,
        CircleEditOutline,
        ClipboardText,
        Close,
        CloseBox,
        CloseCircleOutline,
        CloudUpload,
        CommentOutline,
        ContentCopy,
        ContentSave,
        ContentSaveOutline,
        CropRotate,
        Currency,
        Delete,
        DeleteCircleOutline,
        DeleteEmpty,
        DeleteOutline,
        DotsHorizontal,
        Download,
        Email,
        EmailOpenOutline,
        ExitToApp,
        Eye,
        FileArrowRightOutline,
        FileDocumentEditOutline,
        FileEdit,
        FileExport,
        FileImport,
        FileMove,
        FileOutline,
        FilePdf,
        FilePdfBox,
        Fingerprint,
        FingerprintScan,
        Grain,
        Image,
        InformationVariant,
        KeyboardVariant,
        LanDisconnect,
        LockOutline,
        LogoutVariant,
        Office,
        Plus,
        PlusCircleOutline,
        Printer,
        PrinterSettings,
        React,
        Refresh,
        RotateLeft,
        RotateRight,
        Search,
        Select,
        SquareEditOutline,
        TickCircleOutline,
        TicketOutline,
        TransferRemove,
        TransitConnectionVariant,
        TrashCan,
        TrashCanOutline,
        Update
    }

    public class PackIconMaterialDesign : PackIconControl<PackIconMaterialDesignKind>
    {
    }

    public enum PackIconMaterialDesignKind
    {
        Minus,
        Plus
    }

    public class PackIconModern : PackIconControl<PackIconModernKind>
    {
    }

    public enum PackIconModernKind
    {
        ActionReload,
        Add,
        AddAttach,
        AddMultiple,
        Alert,
        AlignLeft,
        AppInfo,
        AppWindow,
        Applications,
        ArrangeBringToFront,
        ArrangeSendToBack,
        ArrowDown,
        ArrowShareIn,
        ArrowUp,
        Attachment,
        BadgeEdit,
        Blocked2,
        Book,
        BookmarkOutline,
        Books,
        Calculator,
        Calendar,
        CalendarDay,
        CalendarWeek,
        Cards,
        Cash,
        Chat,
        ChevronDown,
        ChevronUp,
        Clock,
        ClockArrowDown,
        ClockArrowUp,
        Close,
        Conversation,
        DatabaseAdd,
        DatabaseRemove,
        Delete,
        DeleteClean,
        DeleteSweep,
        Design,
        DestinationFlag,
        DisplayScreen,
        DocumentExcel,
        DocumentPDF,
        DocumentWord,
        DocumentWordEdit,
        DoorEnter,
        DoorLeave,
        Edit,
        EditAlt,
        Email,
        EmailOutline,
        Filter,
        Folder,
        Help,
        History,
        InfoCircle,
        Information,
        InformationCircle,
        Key,
        Layer,
        Lifebuoy,
        List,
        ListDelete,
        ListNumbered,
        Login,
        Logout,
        Magnify,
        Mail,
        MapMarkerAdd,
        MapMarkerOutline,
        MapMarkerRemove,
        MessageEmail,
        MessageText,
        Minus,
        Money,
        Monitor,
        MoveDown,
        MoveToFolder,
        MoveUp,
        NavigateLeave,
        New,
        NotePadEdit,
        OsAndroid,
        Page,
        PageRichGo,
        PageRichText,
        Palette,
        Paypal,
        Pen,
        PenNib,
        PenwriterEdit,
        People,
        Print,
        PrintPreview,
        Printer2,
        Property,
        Question,
        Refresh,
        Reload,
        Remove,
        Save,
        Send,
        Settings,
        Share,
        Shield,
        SocialPerson,
        Table,
        Tag,
        TagMultiple,
        Tools,
        Transit,
        TransitCar,
        Undo,
        User,
        UserAdd,
        UserBusiness,
        UserClockIn,
        UserClockOut,
        WarningFull,
        Write
    }

    public class PackIconOcticons : PackIconControl<PackIconOcticonsKind>
    {
    }

    public enum PackIconOcticonsKind
    {
        Calendar,
        CalendarMissed,
        DeviceMobile,
        FileDirectory,
        Sync
    }

    public class PackIconSimpleIcons : PackIconControl<PackIconSimpleIconsKind>
    {
    }

    public enum PackIconSimpleIconsKind
    {
        LibreOffice
    }

    public class PackIconUnicons : PackIconControl<PackIconUniconsKind>
    {
    }

    public enum PackIconUniconsKind
    {
        Files,
        Money
    }
}
