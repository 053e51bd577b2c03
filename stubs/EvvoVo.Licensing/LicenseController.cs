// Stand-in for the EvvoVo licence-server client, which cannot be had here.
// It always refuses: there is no licence server to ask, so no machine is ever licensed.
namespace EvvoVo.Licensing
{
    public static class LicenseController
    {
        /// <summary>Days left on the licence, as the server would report them; none without a server.</summary>
        public static string remainingDays => "0";

        /// <summary>The licence text the server issued; none without a server.</summary>
        public static string licText => "";

        /// <summary>Validates this machine's licence with the server. No server answers: refused.</summary>
        public static bool ControlLicense() => false;

        /// <summary>Asks the server whether the licence is still active. No server answers: not active.</summary>
        public static bool LicenseIsActive(string licText) => false;
    }
}
