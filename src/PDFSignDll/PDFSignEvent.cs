using System.Runtime.InteropServices;

namespace LanvaNia
{
    // 签章插件事件接口
    [Guid("6B3E1F52-4C7A-4D2B-9E8A-3F1C5D7B9A21")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PDFSignEvent
    {
    }
}
