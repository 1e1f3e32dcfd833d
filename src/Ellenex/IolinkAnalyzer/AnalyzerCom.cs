using Ellenex.HidTerminal;
using Ellenex.Iolink;
using Ellenex.Iolink.AnalyzerProtocol;
using Ellenex.Iolink.Protocol;
using System.Windows;

namespace Ellenex.IolinkAnalyzer
{
    // for device information
    public delegate void DeviceInfoReceivedDelegate(DeviceInfoMessage deviceInfo);

    // for raw frame reports
    public delegate void RawFrameReceivedDelegate(IolinkRawFrame frame);

    // for state reports
    public delegate void StateReportReceivedDelegate(StateReportMessage stateReport);
}
