/*
 * Selects which value supplied by Epic PerformAction authenticates: the Epic user ID or the
 * Windows username.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Valnovan.Windows.Epic
{
    [ComVisible(false)]
    [DataContract]
    internal enum EpicUsernameSource
    {
        [EnumMember] Epic,
        [EnumMember] Windows
    }

}
