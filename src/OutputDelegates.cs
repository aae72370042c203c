/*
 * Four delegate signatures for handing on text output: two take a result and an id, and two take
 * only the result.
 */
using System.IO.Ports;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using FastCat.Models;
using FastCat.Modules.USBModule;
using Microsoft.Win32;

namespace FastCat.Views.MainViews
{
    public delegate void DelReadStdOutput(string result, string id);

    public delegate void DelReadErrOutput(string result, string id);

    public delegate void DelReadStdOutputCore(string result);

    public delegate void DelReadErrOutputCore(string result);
}
