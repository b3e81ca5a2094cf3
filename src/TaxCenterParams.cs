/*
 * Holds the settings of a tax-data service and its local spooler, and shows them in a WinForms
 * PropertyGrid through the category, display-name, description, default and editor attributes on
 * each property. The constructor fills in the runtime defaults. Load reads every stored value
 * through the base class, falling back to the same defaults, and Save writes each value back under
 * the same key. Clone copies the editable values into a new instance bound to the same machine
 * flag and key. The read-only version properties are not stored; each call reads the version from
 * an assembly file next to the running program.
 */
namespace com.bratanix
{
    using System;
    using System.Reflection;
    using System.IO;
    using System.Windows.Forms.Design;
    using System.Windows.Forms;
    using System.Drawing.Design;
    using System.ComponentModel;

    /// <summary>
    /// Adds to the base class one property per stored value; Load, Save and Clone each list those
    /// properties, so a new setting must be added to all three.
    /// </summary>
    public class TaxCenterParams : ParamsBase
    {
        /// <summary>
        /// Uses false for the machine flag; the two-argument constructor below does all the setup.
        /// </summary>
        public TaxCenterParams(String key) : this(false, key)
        {
        }

        const String CTG_COMM = @"Επικοινωνία με διακομιστή";
        const String CTG_MISC = @"Διάφορα";
        const String CTG_LOCAL = @"Τοπικές παράμετροι";
        const String CTG_VERSION = @"Στοιχεία εκδόσεων";

        /// <summary>
        /// Backing fields exist only for the properties whose setters clamp their input; the other
        /// properties are auto-properties with no checks.
        /// </summary>
        private int m_PollingPeriod = DEFAULT_POLL;
        private int m_Port = DEF_PORT;
        private int m_POSPollingPeriod = DEFAULT_POS_POLL;

        public TaxCenterParams(bool localmachine, String key)
            : base(localmachine, key)
        {
            // Later read by GetVersion, so the version properties look for modules in the folder
            // of the running executable, not in the folder held by Exe.
            programpath = Path.GetDirectoryName(Application.ExecutablePath);
            // The Program Files folder depends on the process bitness: a 32-bit process on 64-bit
            // Windows gets the x86 folder, which changes both defaults built from this path.
            String defInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"ZALTALIN Hellas\TaxSpooler");
            this._defExe = Path.Combine(defInstallPath, @"TaxServer.exe");
            this._defUserData = Path.Combine(defInstallPath, "UserData");

            // Only URL and Host get values here; the other string properties stay null until Load
            // runs or a caller sets them.
            this.URL = DEF_POSTURL;
            this.Host = LOCALHOST;
        }

        public override object Clone()
        {
            // The object initializer runs after the constructor, so it replaces the URL and Host
            // defaults set there. The clamping setters see values that are already in range, so
            // copying them does not change them.
            return new TaxCenterParams(this.UsesLocalMachine, this.RegistryString)
            {
                URL = this.URL,
                User = this.User,
                Password = this.Password,
                PollingPeriod = this.PollingPeriod,
                POSPollingPeriod = this.POSPollingPeriod,
                GeoLocation = this.GeoLocation,
                Host = this.Host,
                Port = this.Port,
                Exe = this.Exe,
                UserData = this.UserData,
                FasyData = this.FasyData,
                POSData = this.POSData,
                Log = this.Log
            };
        }

        /// <summary>
        /// These values are also used in DefaultValue attributes and as Load fallbacks, so one
        /// change here updates both.
        /// </summary>
        const int DEFAULT_POLL = 10;
        const int DEF_PORT = 20100;
        const int DEFAULT_POS_POLL = 12;

        // "127.0.0.1" == IP address of loopback interface
        const String LOCALHOST = @"127.0.0.1";
        const String DEF_POSTURL = @"http://10.180.24.32/myweb/taxinfo.php";
        const String DEF_USER = @"1";
        const String DEF_PASSWORD = "12345678";
        private readonly String _defExe;
        private readonly String _defUserData;
        private readonly String programpath;

        /// <summary>
        /// Each read goes through the property setter, so stored out-of-range numbers are clamped
        /// on load: a stored PollingPeriod of 0 becomes 1 and 75 becomes 59, and a stored Port of
        /// 70000 becomes 65535.
        /// </summary>
        public override void Load()
        {
            this.URL = this.LoadString("URL", DEF_POSTURL);
            this.User = this.LoadString("User", DEF_USER);
            this.Password = this.LoadString("Password", DEF_PASSWORD);
            this.PollingPeriod = this.LoadInt("PollingPeriod", DEFAULT_POLL);
            this.POSPollingPeriod = this.LoadInt("POSPollingPeriod", DEFAULT_POS_POLL);
            this.GeoLocation = this.LoadString("GeoLocation", String.Empty);
            this.Host = this.LoadString("Host", LOCALHOST);
            this.Port = this.LoadInt("Port", DEF_PORT);
            // Exe and UserData fall back to paths computed in the constructor. Attribute arguments
            // must be constants, which is why these two properties have no DefaultValue attribute.
            this.Exe = this.LoadString("Exe", this._defExe);
            this.UserData = this.LoadString("UserData", this._defUserData);
            this.FasyData = this.LoadString("FasyData", String.Empty);
            this.POSData = this.LoadString("POSData", String.Empty);
            this.Log = this.LoadBoolean("Log", false);
        }

        /// <summary>
        /// The key strings must match the ones in Load exactly, or a saved value will not be read
        /// back and Load will return its default.
        /// </summary>
        public override void Save()
        {
            this.SaveValue("URL", this.URL);
            this.SaveValue("User", this.User);
            this.SaveValue("Password", this.Password);
            this.SaveValue("PollingPeriod", this.PollingPeriod);
            this.SaveValue("POSPollingPeriod", this.POSPollingPeriod);
            this.SaveValue("GeoLocation", this.GeoLocation);
            this.SaveValue("Host", this.Host);
            this.SaveValue("Port", this.Port);
            this.SaveValue("Exe", this.Exe);
            this.SaveValue("UserData", this.UserData);
            this.SaveValue("FasyData", this.FasyData);
            this.SaveValue("POSData", this.POSData);
            this.SaveValue("Log", this.Log);
        }

        /// <summary>
        /// PropertyGrid compares the current value with DefaultValue to decide whether a value
        /// looks changed and whether Reset is offered, so each DefaultValue should match the Load
        /// fallback.
        /// </summary>
        [Category(CTG_COMM)]
        [DisplayName("URI επικοινωνίας")]
        [Description("Το URI στο οποίο γίνεται υποβολή των πληροφοριών")]
        [DefaultValue(DEF_POSTURL)]
        public String URL
        {
            get;
            set;
        }

        [Category(CTG_COMM)]
        [DisplayName("Επωνυμία χρήστη")]
        [Description("Το όνομα χρήστη με το οποίο γίνεται υποβολή των πληροφοριών")]
        [DefaultValue(DEF_USER)]
        public String User
        {
            get;
            set;
        }

        [Category(CTG_COMM)]
        [DisplayName("Κωδικός χρήστη")]
        [Description("Ο κωδικός που ανιστοιχεί στο όνομα χρήστη με το οποίο γίνεται υποβολή των πληροφοριών")]
        [PasswordPropertyText(true)]
        [DefaultValue(DEF_PASSWORD)]
        public String Password
        {
            get;
            set;
        }

        [Category(CTG_MISC)]
        [DisplayName("Περίοδος ελέγχου")]
        [DefaultValue(DEFAULT_POLL)]
        [Description("Λεπτά μεταξύ περιοδικών ελέγχων (1-59)")]
        public int PollingPeriod
        {
            get { return this.m_PollingPeriod; }
            // Clamps to the range 1 to 59 named in the description: -3 becomes 1, 120 becomes 59
            // and 30 stays 30.
            set { this.m_PollingPeriod = (value < 1) ? 1 : ((value > 59) ? 59 : value); }
        }

        [Category(CTG_MISC)]
        [DisplayName("Περίοδος ελέγχου POS")]
        [DefaultValue(DEFAULT_POS_POLL)]
        [Description("Ώρες μεταξύ περιοδικών ελέγχων POS (ελάχιστο 1 ώρα)")]
        public int POSPollingPeriod
        {
            get { return this.m_POSPollingPeriod; }
            // Only a lower bound is enforced: 0 or negative becomes 1, and any larger value is
            // kept.
            set { this.m_POSPollingPeriod = (value < 1) ? 1 : value; }
        }

        [Category(CTG_MISC)]
        [DisplayName("Καταγραφή συμβάντων")]
        [DefaultValue(false)]
        [Description("Καταγραφή συμβάντων")]
        public bool Log
        {
            get;
            set;
        }

        [Category(CTG_MISC)]
        [DisplayName("Γεωγραφικό σημείο")]
        [Description("Γεωγραφικό σημείο εγκατάστασης")]
        public String GeoLocation
        {
            get;
            set;
        }

        [Category(CTG_LOCAL)]
        [DisplayName("Διακομιστής TaxSpooler")]
        [Description("Το όνομα ή η διεύθυνση IP του Η/Υ, στον οποίο εκτελείται ο TaxSpooler")]
        [DefaultValue(LOCALHOST)]
        public String Host
        {
            get;
            set;
        }

        [Category(CTG_LOCAL)]
        [DisplayName("Θύρα διακομιστή TaxSpooler")]
        [Description("Η θύρα TCP/IP μέσω της οποίας επικοινωνεί ο Η/Υ, στον οποίο εκτελείται ο TaxSpooler")]
        [DefaultValue(DEF_PORT)]
        public int Port
        {
            get { return this.m_Port; }
            // Clamps to the TCP port range 0 to 65535, so -1 becomes 0 and 70000 becomes 65535.
            set { this.m_Port = (value < 0) ? 0 : ((value > 65535) ? 65535 : value); }
        }

        [Category(CTG_MISC)]
        [DisplayName("Εκτελέσιμο TaxSpooler")]
        [Description("Το εκτελέσιμο αρχείο, από το οποίο θα διαπιστωθεί η έκδοση του TaxSpooler")]
        [Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public String Exe
        {
            get;
            set;
        }

        [Category(CTG_MISC)]
        [DisplayName("Φάκελος φορολογικών αρχείων TaxSpooler")]
        [Description("Ο φάκελος στον οποίο αποθηκεύονται τα φορολογικά αρχεία, που δημιουργούνται από τον TaxSpooler")]
        [Editor(typeof(FolderNameEditor), typeof(UITypeEditor))]
        public String UserData
        {
            get;
            set;
        }

        [Category(CTG_MISC)]
        [DisplayName("Φάκελος φορολογικών αρχείων POS")]
        [Description("Ο φάκελος στον οποίο αποθηκεύονται τα φορολογικά αρχεία, που δημιουργούνται από τα POS")]
        [Editor(typeof(FolderNameEditor), typeof(UITypeEditor))]
        public String POSData
        {
            get;
            set;
        }

        /// <summary>
        /// Per its description, one string holds several folders separated by '|'. No editor is
        /// attached, so the user types the whole list.
        /// </summary>
        [Category(CTG_MISC)]
        [DisplayName("Φάκελοι φορολογικών αρχείων Fasy")]
        [Description("Οι φάκελοι στον οποίους αποθηκεύονται τα φορολογικά αρχεία, που δημιουργούνται από τους μηχανισμούς Fasy, διαχωρισμένοι με το χαρακτήρα '|'")]
        public String FasyData
        {
            get;
            set;
        }

        /// <summary>
        /// Each name is used both as a display name and as the file name that GetVersion looks up.
        /// </summary>
        const string SERVICE_NAME = @"TaxCenter.exe";
        const string PARAMS_NAME = @"TaxCenterParams.exe";
        const string LOGIC_NAME = @"TaxCenterLogic.dll";
        const string INCALIB_NAME = @"ZaltalinLib.dll";

        /// <summary>
        /// Marked ReadOnly and given only a getter, so the grid shows the value without letting it
        /// be edited, and Load, Save and Clone leave it out.
        /// </summary>
        [Category( CTG_VERSION )]
        [DisplayName( SERVICE_NAME )]
        [Description( @"Έκδοση του service" )]
        [ReadOnly( true )]
        public String ServiceVersion
        {
            get
            {
                return GetVersion(SERVICE_NAME);
            }
        }

        [Category( CTG_VERSION )]
        [DisplayName( LOGIC_NAME )]
        [Description( @"Έκδοση της βιβλιοθήκης λογικής" )]
        [ReadOnly( true )]
        public String LogicVersion
        {
            get
            {
                return GetVersion(LOGIC_NAME);
            }
        }

        [Category( CTG_VERSION )]
        [DisplayName( PARAMS_NAME )]
        [Description( @"Έκδοση προγράμματος συντήρησης παραμέτρων" )]
        [ReadOnly( true )]
        public String ParamsVersion
        {
            get
            {
                return GetVersion(PARAMS_NAME);
            }
        }

        [Category(CTG_VERSION)]
        [DisplayName( INCALIB_NAME )]
        [Description( @"Έκδοση βιβλιοθήκης" )]
        [ReadOnly( true )]
        public String LibVersion
        {
            get
            {
                return GetVersion(INCALIB_NAME);
            }
        }

        /// <summary>
        /// Runs on every property read, and nothing is cached, so each grid refresh reads the
        /// assembly file again.
        /// </summary>
        private String GetVersion(String module)
        {
            String path = Path.Combine(programpath, module);
            // Reads only the assembly manifest, without loading the assembly into the process. It
            // throws if the file is missing or is not a managed assembly, and the exception passes
            // up to the version getter's caller.
            AssemblyName an = AssemblyName.GetAssemblyName(path);

            return an.Version.ToString();
        }
    }
}
