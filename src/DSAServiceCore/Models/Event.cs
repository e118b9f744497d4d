using System.ComponentModel;

namespace DSAServiceCore.Models
{
    /// <summary>
    /// Defines a component category
    /// </summary>
    public enum ComponentCategory
    {
        /// <summary>
        /// Audio Driver Category
        /// </summary>
        Audio = 1,

        /// <summary>
        /// BIOS Category
        /// </summary>
        BIOS,

        /// <summary>
        /// Bluetooth Category
        /// </summary>
        Bluetooth,

        /// <summary>
        /// Chipset Category
        /// </summary>
        Chipset,

        /// <summary>
        /// Graphics Driver Category
        /// </summary>
        Graphics,

        /// <summary>
        /// Infrared Driver Category
        /// </summary>
        Infrared,

        /// <summary>
        /// LAN Driver Category
        /// </summary>
        LAN,

        /// <summary>
        /// Intel ME Driver Category
        /// </summary>
        ME,

        /// <summary>
        /// Raid/Storage Driver Category
        /// </summary>
        [Description("RAID/Storage")]
        RAID,

        /// <summary>
        /// USB Driver Category
        /// </summary>
        USB,

        /// <summary>
        /// Wireless Driver Category
        /// </summary>
        Wireless,

        /// <summary>
        /// Other Driver Category
        /// </summary>
        [Description("Other Drivers")]
        OtherDrivers,

        /// <summary>
        /// Other Category (BKM, Applications, etc)
        /// </summary>
        [Description("Other Downloads")]
        OtherDownloads
    }

    /// <summary>
    /// Defines Installation Status for a Component
    /// </summary>
    public enum InstallationStatus
    {
        /// <summary>
        /// Successfully installed
        /// </summary>
        Success,

        /// <summary>
        /// Installation Failed
        /// </summary>
        Failed,

        /// <summary>
        /// Awaiting Reboot
        /// </summary>
        AwaitingReboot,

        /// <summary>
        /// User cancelled installation
        /// </summary>
        Canceled,

        /// <summary>
        /// Defaul installation status
        /// </summary>
        Unstarted,

        /// <summary>
        /// Installation in progress
        /// </summary>
        Installing,

        /// <summary>
        /// Immediate Reboot in progress
        /// </summary>
        ImmediateReboot,

        /// <summary>
        /// Installation Status prior to ICIP execution
        /// </summary>
        CheckingYourSystem
    }
}
