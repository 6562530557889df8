/*
 * Holds call-forwarding and do-not-disturb settings as plain mutable properties. The constructor
 * starts with DND off, every forward target unset and a zero call timeout.
 */
namespace FsCALBEREL_Modules.Helper
{
    internal class CALBEREL_ForwardingInfo
    {
        internal CALBEREL_ForwardingInfo()
        {
            IsDND = false;
            ForwardImmediate = null;
            ForwardBusy = null;
            ForwardBusySoftphone = null;
            ForwardBusySoftphoneMobile = null;
            ForwardSoftphoneUnavailable = null;
            ForwardSoftphoneUnavailableMobile = null;
            ForwardTime = null;
            CallTimeout = 0;
        }

        /// <summary>
        /// True only when ForwardImmediate holds a non-empty string; both null and "" count as no
        /// immediate forward.
        /// </summary>
        internal bool        IsFwdImmediate { get { return !string.IsNullOrEmpty(ForwardImmediate); } }
        internal bool        IsDND { get; set; }
        internal string      ForwardImmediate { get; set; }
        internal string      ForwardBusy { get; set; }
        internal string      ForwardBusySoftphone { get; set; }
        internal string      ForwardBusySoftphoneMobile { get; set; }
        internal string      ForwardSoftphoneUnavailable { get; set; }
        internal string      ForwardSoftphoneUnavailableMobile { get; set; }
        internal string      ForwardTime { get; set; }
        internal int         CallTimeout { get; set; }
    }
}
