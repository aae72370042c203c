using System.IO.Ports;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Azylee.Core.Extensions;
using Azylee.Core.HardwareInfoHelper;
using FastCat.Commons;
using FastCat.Commons.Etx;
using FastCat.Commons.VersionHelper;
using FastCat.Models;
using FastCat.Modules.KeyBoardModule;
using FastCat.Modules.Maintenance;
using FastCat.Modules.NetModule;
using FastCat.Modules.USBModule;
using Microsoft.Win32;
using USBManager;
using USBManager.CornerForms;
using USBManager.Helper;
using USBManager.Models;
using USBManager.Properties;
using USBManager.Utils;
using static Azylee.Core.Locks.Lock;
using static FastCat.Commons.Static.HelperAPI;
using static FastCat.Commons.Static.StaticAct;
using static FastCat.Commons.Static.StaticTimer;

namespace FastCat.Views.MainViews
{
    /// <summary>
    /// The Std and Err pairs share a signature. The forms with id carry a second string alongside
    /// the text; the Core forms take only the text.
    /// </summary>
    public delegate void DelReadStdOutput(string result, string id);

    public delegate void DelReadErrOutput(string result, string id);

    public delegate void DelReadStdOutputCore(string result);

    public delegate void DelReadErrOutputCore(string result);
}
