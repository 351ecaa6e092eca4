/*
 * Holds the program's user-editable settings as one observable object, where each property change
 * raises PropertyChanged so a bound view or a saver can react. Every setter goes through SetField,
 * which assigns and notifies only when the value actually differs. A single private lock object
 * guards almost every accessor, and change events are raised while that lock is held. The
 * saved-logins collection is hooked so that adding, removing or clearing items also reports a
 * change on the SomeoneList property. The helper methods let callers edit that collection under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixnetix
{
    /// <summary>
    /// Implements INotifyPropertyChanged, so listeners get one event per effective change, carrying
    /// the property's name taken from CallerMemberName.
    /// </summary>
    public class AppSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by the property accessors and the list helpers. Monitor locks are reentrant, so a
        /// PropertyChanged handler that runs on the same thread can read these properties while the
        /// lock is held. Another thread trying to read a property waits until the handler returns.
        /// </summary>
        private readonly object _lock = new object();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, the caller's member name is filled in by the compiler.
        /// SomeoneList_CollectionChanged passes nameof explicitly because it is not the property
        /// itself.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the stored value changed. For example, if Interval already holds
        /// 1 and is set to 1, it returns false and raises no event. If it is set to 2, it assigns
        /// the value, notifies "Interval" and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the default equality for T: value equality for strings and Guid, the type's
            // Equals for structs such as RangeStruct, and reference equality for collections.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Every locked property below follows the same pattern: the getter returns the field under
        /// the lock, and the setter calls SetField under the lock, so the event fires before the
        /// lock is released.
        /// </summary>
        public bool NeedDebugPrint
        {
            get { lock (_lock) { return _needDebugPrint; } }
            set { lock (_lock) { SetField(ref _needDebugPrint, value); } }
        }

        private bool _needDebugPrint;



        public MainWindow.RangeStruct RangeStructOzonButtonPriemkaRange
        {
            get { lock (_lock) { return _RangeStructOzonButtonPriemkaRange; } }
            set { lock (_lock) { SetField(ref _RangeStructOzonButtonPriemkaRange, value); } }
        }

        private MainWindow.RangeStruct _RangeStructOzonButtonPriemkaRange;

        public string PvzId
        {
            get { lock (_lock) { return _pvz_id; } }
            set { lock (_lock) { SetField(ref _pvz_id, value); } }
        }
        private string _pvz_id = "";

        public Guid GuidIdempotent
        {
            get { lock (_lock) { return _guidIdempotent; } }
            set { lock (_lock) { SetField(ref _guidIdempotent, value); } }
        }
        /// <summary>
        /// Each new settings instance starts with a freshly generated random Guid until a caller
        /// assigns one.
        /// </summary>
        private Guid _guidIdempotent = Guid.NewGuid();


        public string Login
        {
            get { lock (_lock) { return _login; } }
            set { lock (_lock) { SetField(ref _login, value); } }
        }
        private string _login = "";

        public string Username
        {
            get { lock (_lock) { return _username; } }
            set { lock (_lock) { SetField(ref _username, value); } }
        }
        private string _username = "";

        public string Password
        {
            get { lock (_lock) { return _password; } }
            set { lock (_lock) { SetField(ref _password, value); } }
        }
        private string _password = "EmptyPasswordFromInit";

        public string UserPvzId
        {
            get { lock (_lock) { return _user_pvz_id; } }
            set { lock (_lock) { SetField(ref _user_pvz_id, value); } }
        }
        private string _user_pvz_id = "";

        public string AnalizeDataNumber
        {
            get { lock (_lock) { return _analizeDataNumber; } }
            set { lock (_lock) { SetField(ref _analizeDataNumber, value); } }
        }
        private string _analizeDataNumber = "";

        public bool FirmCaptionUnlock
        {
            get { lock (_lock) { return _firmCaptionUnlock; } }
            set { lock (_lock) { SetField(ref _firmCaptionUnlock, value); } }
        }      
        private bool _firmCaptionUnlock;

        public bool FirmCaptionPrintDate
        {
            get { lock (_lock) { return _firmCaptionPrintDate; } }
            set { lock (_lock) { SetField(ref _firmCaptionPrintDate, value); } }
        }  
        private bool _firmCaptionPrintDate;


        public string FirmCaption
        {
            get { lock (_lock) { return _firmCaption; } }
            set { lock (_lock) { SetField(ref _firmCaption, value); } }
        }
        private string _firmCaption = "моя-ячейка.рф";

        public string DefaultFirmCaption
        {
            get { lock (_lock) { return _defaultFirmCaption; } }
            set { lock (_lock) { SetField(ref _defaultFirmCaption, value); } }
        }
        private string _defaultFirmCaption = "моя-ячейка.рф";

        public int Fon
        {
            get { lock (_lock) { return _fon; } }
            set { lock (_lock) { SetField(ref _fon, value); } }
        }
        private int _fon;

        public bool IsChangeSign
        {
            get { lock (_lock) { return _isChangeSign; } }
            set { lock (_lock) { SetField(ref _isChangeSign, value); } }
        }
        private bool _isChangeSign;

        public bool IsCheckPrintOzonAfterDefice
        {
            get { lock (_lock) { return _isCheckPrintOzonAfterDefice; } }
            set { lock (_lock) { SetField(ref _isCheckPrintOzonAfterDefice, value); } }
        }
        private bool _isCheckPrintOzonAfterDefice;

        public bool IsCheckNewOcrUIAutomationWatch
        {
            get { lock (_lock) { return _isCheckNewOcrUIAutomationWatch; } }
            set { lock (_lock) { SetField(ref _isCheckNewOcrUIAutomationWatch, value); } }
        }
        private bool _isCheckNewOcrUIAutomationWatch = true;

        public bool IsCheckPrintOzonRecomendation
        {
            get { lock (_lock) { return _isCheckPrintOzonRecomendation; } }
            set { lock (_lock) { SetField(ref _isCheckPrintOzonRecomendation, value); } }
        }
        private bool _isCheckPrintOzonRecomendation;

        public bool IsCheckPrintWBMinimalValue
        {
            get { lock (_lock) { return _isCheckPrintWBMinimalValue; } }
            set { lock (_lock) { SetField(ref _isCheckPrintWBMinimalValue, value); } }
        }
        private bool _isCheckPrintWBMinimalValue;

        public string Mode
        {
            get { lock (_lock) { return _mode; } }
            set { lock (_lock) { SetField(ref _mode, value); } }
        }
        /// <summary>
        /// Default mode string used until the user or saved settings choose another.
        /// </summary>
        private string _mode = "WILDBERRIES_DESKTOP";

        public double Interval
        {
            get { lock (_lock) { return _interval; } }
            set { lock (_lock) { SetField(ref _interval, value); } }
        }
        private double _interval = 1;

        public string Size
        {
            get { lock (_lock) { return _size; } }
            set { lock (_lock) { SetField(ref _size, value); } }
        }
        private string _size = "30 x 20";

        public string Printer
        {
            get { lock (_lock) { return _printer; } }
            set { lock (_lock) { SetField(ref _printer, value); } }
        }
        /// <summary>
        /// The initial printer name is read from a static member of MainWindow when the instance is
        /// created.
        /// </summary>
        private string _printer = MainWindow.printerNameObveToServer;

        public int LeftMarginCode
        {
            get { lock (_lock) { return _leftMarginCode; } }
            set { lock (_lock) { SetField(ref _leftMarginCode, value); } }
        }       
        private int _leftMarginCode;

        public int TopMarginCode
        {
            get { lock (_lock) { return _topMarginCode; } }
            set { lock (_lock) { SetField(ref _topMarginCode, value); } }
        }        
        private int _topMarginCode;

        public int LeftMarginBarCode
        {
            get { lock (_lock) { return _leftMarginBarCode; } }
            set { lock (_lock) { SetField(ref _leftMarginBarCode, value); } }
        }
        private int _leftMarginBarCode;

        public int TopMarginBarCode
        {
            get { lock (_lock) { return _topMarginBarCode; } }
            set { lock (_lock) { SetField(ref _topMarginBarCode, value); } }
        }        
        private int _topMarginBarCode;

        public int FontSize
        {
            get { lock (_lock) { return _fontSize; } }
            set { lock (_lock) { SetField(ref _fontSize, value); } }
        }        
        private int _fontSize = 10;

        public int FontSizeCaption
        {
            get { lock (_lock) { return _fontSizeCaption; } }
            set { lock (_lock) { SetField(ref _fontSizeCaption, value); } }
        }        
        private int _fontSizeCaption = 6;

        public int LeftRightOtstupBarCode
        {
            get { lock (_lock) { return _leftRightOtstupBarCode; } }
            set { lock (_lock) { SetField(ref _leftRightOtstupBarCode, value); } }
        }        
        private int _leftRightOtstupBarCode;

        public bool OffSound
        {
            get { lock (_lock) { return _offSound; } }
            set { lock (_lock) { SetField(ref _offSound, value); } }
        }       
        private bool _offSound;

        public bool FlagPrinterCheck
        {
            get { lock (_lock) { return _flagPrinterCheck; } }
            set { lock (_lock) { SetField(ref _flagPrinterCheck, value); } }
        }
        private bool _flagPrinterCheck = true;

        public bool FlagCheckBoxPrintUnderLineInDirectPrint
        {
            get { lock (_lock) { return _flagCheckBoxPrintUnderLineInDirectPrint; } }
            set { lock (_lock) { SetField(ref _flagCheckBoxPrintUnderLineInDirectPrint, value); } }
        }      
        private bool _flagCheckBoxPrintUnderLineInDirectPrint;

        public bool FlagCheckBoxShtrihOneValueTextAndGenerate
        {
            get { lock (_lock) { return _flagCheckBoxShtrihOneValueTextAndGenerate; } }
            set { lock (_lock) { SetField(ref _flagCheckBoxShtrihOneValueTextAndGenerate, value); } }
        }        
        private bool _flagCheckBoxShtrihOneValueTextAndGenerate;

        public int ButtonStart
        {
            get { lock (_lock) { return _buttonStart; } }
            set { lock (_lock) { SetField(ref _buttonStart, value); } }
        }
        private int _buttonStart = 116;

        public int ButtonPrintLast
        {
            get { lock (_lock) { return _buttonPrintLast; } }
            set { lock (_lock) { SetField(ref _buttonPrintLast, value); } }
        }
        private int _buttonPrintLast = 117;

        public int ButtonStop
        {
            get { lock (_lock) { return _buttonStop; } }
            set { lock (_lock) { SetField(ref _buttonStop, value); } }
        }
        private int _buttonStop = 119;

        public bool HasViewLabelCounter
        {
            get { lock (_lock) { return _hasViewLabelCounter; } }
            set { lock (_lock) { SetField(ref _hasViewLabelCounter, value); } }
        }
        private bool _hasViewLabelCounter = true;

        public long WBMinimalValue
        {
            get { lock (_lock) { return _wbMinimalValue; } }
            set { lock (_lock) { SetField(ref _wbMinimalValue, value); } }
        }
        private long _wbMinimalValue = 200;

        public int WBDesktopCorrection
        {
            get { lock (_lock) { return _wbDesktopCorrection; } }
            set { lock (_lock) { SetField(ref _wbDesktopCorrection, value); } }
        }
        private int _wbDesktopCorrection = -1;

        public bool CheckBoxRemember
        {
            get { lock (_lock) { return _checkBox_remember; } }
            set { lock (_lock) { SetField(ref _checkBox_remember, value); } }
        }        
        private bool _checkBox_remember;

        public int ComboBoxTypeShtrih
        {
            get { lock (_lock) { return _comboBox_typeShtrih; } }
            set { lock (_lock) { SetField(ref _comboBox_typeShtrih, value); } }
        }
        private int _comboBox_typeShtrih;

        public long LastUpdate
        {
            get { lock (_lock) { return _lastUpdate; } }
            set { lock (_lock) { SetField(ref _lastUpdate, value); } }
        }        
        private long _lastUpdate;

        public string LastForced
        {
            get { lock (_lock) { return _lastForced; } }
            set { lock (_lock) { SetField(ref _lastForced, value); } }
        }
        private string _lastForced = "";

        public long TimeLastPrint
        {
            get { lock (_lock) { return _timeLastPrint; } }
            set { lock (_lock) { SetField(ref _timeLastPrint, value); } }
        }        
        private long _timeLastPrint;


        public bool NeedShowWindowChangeMarketPlace
        {
            get { lock (_lock) { return _needShowWindowChangeMarketPlace; } }
            set { lock (_lock) { SetField(ref _needShowWindowChangeMarketPlace, value); } }
        }        
        private bool _needShowWindowChangeMarketPlace = true;


        public long LabelPrinted
        {
            get { lock (_lock) { return _label_printed; } }
            set { lock (_lock) { SetField(ref _label_printed, value); } }
        }        
        private long _label_printed;

        public bool Tutorial
        {
            get { lock (_lock) { return _tutorial; } }
            set { lock (_lock) { SetField(ref _tutorial, value); } }
        }        
        private bool _tutorial;

        public bool NoPrintWhileAutoScan
        {
            get { lock (_lock) { return _noPrintWhileAutoScan; } }
            set { lock (_lock) { SetField(ref _noPrintWhileAutoScan, value); } }
        }         
        private bool _noPrintWhileAutoScan;

        public bool WBRepeatNumberPrint
        {
            get { lock (_lock) { return _wbRepeatNumberPrint; } }
            set { lock (_lock) { SetField(ref _wbRepeatNumberPrint, value); } }
        }
        private bool _wbRepeatNumberPrint = true;

        public bool FlagPrintUnderline
        {
            get { lock (_lock) { return _flagPrintUnderline; } }
            set { lock (_lock) { SetField(ref _flagPrintUnderline, value); } }
        }
        private bool _flagPrintUnderline = true;


        public long LabelAvailable
        {
            get { return _label_available; }
            set { SetField(ref _label_available, value); }
        }
        private long _label_available;//количество оплаченных этикеток


        public bool Raw180Degree
        {
            get { lock (_lock) { return _raw180Degree; } }
            set { lock (_lock) { SetField(ref _raw180Degree, value); } }
        }        
        private bool _raw180Degree;

        public int Width
        {
            get { lock (_lock) { return _width; } }
            set { lock (_lock) { SetField(ref _width, value); } }
        }
        /// <summary>
        /// Width and Height default to 300 by 200, alongside Size, which is stored separately as
        /// the text "30 x 20". Nothing here keeps these values in sync.
        /// </summary>
        private int _width = 300;

        public int Height
        {
            get { lock (_lock) { return _height; } }
            set { lock (_lock) { SetField(ref _height, value); } }
        }
        private int _height = 200;

        public int PrinterIntensive
        {
            get { lock (_lock) { return _printerIntensive; } }
            set { lock (_lock) { SetField(ref _printerIntensive, value); } }
        }
        private int _printerIntensive = 8;

        public int PrinterSpeed
        {
            get { lock (_lock) { return _printerSpeed; } }
            set { lock (_lock) { SetField(ref _printerSpeed, value); } }
        }
        private int _printerSpeed = 12;

        public int PrinterGap
        {
            get { lock (_lock) { return _printerGap; } }
            set { lock (_lock) { SetField(ref _printerGap, value); } }
        }
        private int _printerGap = 2;

        public int PrinterOffsetLabelHeight
        {
            get { lock (_lock) { return _printerOffsetLabelHeight; } }
            set { lock (_lock) { SetField(ref _printerOffsetLabelHeight, value); } }
        }
        private int _printerOffsetLabelHeight = 0;

        public int PrinterOffsetHorizontal
        {
            get { lock (_lock) { return _printerOffsetHorizontal; } }
            set { lock (_lock) { SetField(ref _printerOffsetHorizontal, value); } }
        }
        private int _printerOffsetHorizontal = 0;

        public int PrinterOffsetVertical
        {
            get { lock (_lock) { return _printerOffsetVertical; } }
            set { lock (_lock) { SetField(ref _printerOffsetVertical, value); } }
        }
        private int _printerOffsetVertical = 0;

        public int PrinterMode
        {
            get { lock (_lock) { return _printerMode; } }
            set { lock (_lock) { SetField(ref _printerMode, value); } }
        }
        private int _printerMode = 0;

        public DateTime LastTimeRunNew
        {
            get { return _lastTimeRunNew; }
            set { SetField(ref _lastTimeRunNew, value); }
        }
        /// <summary>
        /// Starts at local midnight of the previous day, so a freshly created instance already
        /// looks as if its last run was before today.
        /// </summary>
        private DateTime _lastTimeRunNew = DateTime.Today.AddDays(-1);
        
        public string BaseUrl
        {
            get { lock (_lock) { return _baseUrl; } }
            set { lock (_lock) { SetField(ref _baseUrl, value); } }
        }
        private string _baseUrl = "https://api-host.example/api";

        /// <summary>
        /// The getter returns the live collection, not a copy, so callers can change it directly.
        /// CollectionChanged still turns such edits into a SomeoneList notification.
        /// </summary>
        public ObservableCollection<SaveLoginData> SomeoneList
        {
            get { lock (_lock) { return _someoneList; } }
            set
            {
                lock (_lock)
                {
                    // Detaches the handler from the outgoing list so that later edits to a
                    // replaced list no longer raise change events on this object.
                    if (_someoneList != null)
                    {
                        _someoneList.CollectionChanged -= SomeoneList_CollectionChanged;
                    }
                    // If the same instance is assigned again, SetField returns false and no event
                    // is raised. The -= above and the += below then leave exactly one subscription
                    // in place.
                    SetField(ref _someoneList, value);
                    // Assigning null leaves no list attached. The helper methods below would then
                    // throw when they touch _someoneList.
                    if (_someoneList != null)
                    {
                        _someoneList.CollectionChanged += SomeoneList_CollectionChanged;
                    }
                }
            }
        }
        /// <summary>
        /// The field initializer bypasses the setter, which is why the constructor subscribes this
        /// first list by hand.
        /// </summary>
        private ObservableCollection<SaveLoginData> _someoneList = new ObservableCollection<SaveLoginData>();

        // Конструктор
        public AppSettings()
        {
            // Without this subscription, edits to the initial list would raise no SomeoneList
            // notification until the property setter is first used.
            lock (_lock)
            {
                _someoneList.CollectionChanged += SomeoneList_CollectionChanged;
            }
        }

        /// <summary>
        /// Collapses every collection change into a single property notification. For example,
        /// Clear on a three-item list raises one Reset change and so one PropertyChanged.
        /// </summary>
        private void SomeoneList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // When the change comes from AddSomeone and similar helpers, this runs synchronously
            // on a thread that already holds _lock, and reentrancy lets it proceed.
            lock (_lock)
            {
                OnPropertyChanged(nameof(SomeoneList));
            }
        }

        /// <summary>
        /// Adds the entry under the lock, which also produces one SomeoneList notification through
        /// the collection handler. Duplicates and null entries are accepted as given.
        /// </summary>
        public void AddSomeone(SaveLoginData someone)
        {
            lock (_lock)
            {
                _someoneList.Add(someone);
            }
        }

        public void RemoveSomeoneAt(int index)
        {
            lock (_lock)
            {
                // Out-of-range indexes are ignored without error. With Count 3, index 3 or -1 does
                // nothing and raises no event.
                if (index >= 0 && index < _someoneList.Count)
                {
                    _someoneList.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// SaveLoginData does not override Equals, so only the same object instance is removed. A
        /// new object with an identical Login and Password matches nothing and the list stays
        /// unchanged.
        /// </summary>
        public void RemoveSomeone(SaveLoginData someone)
        {
            lock (_lock)
            {
                _someoneList.Remove(someone);
            }
        }

        public void ClearSomeoneList()
        {
            lock (_lock)
            {
                _someoneList.Clear();
            }
        }

        // Класс для данных SaveLoginData
        public class SaveLoginData
        {
            /// <summary>
            /// Plain data holder with no change notification, so editing a stored entry's fields
            /// does not raise CollectionChanged or PropertyChanged.
            /// </summary>
            public string Login { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// Set by whoever creates the entry. Nothing here fills it in or sorts by it.
            /// </summary>
            public DateTime Timestamp { get; set; }
        }
    }
}
