using System.Windows.Threading;

namespace RalveNex
{
    public static partial class Language
    {
    }
}
