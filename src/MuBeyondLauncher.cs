using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MivaBex
{
    /// <summary>
    /// These are the outcomes of recovering an interrupted update. The Deferred values mean another
    /// attempt can be made later.
    /// </summary>
    public enum RecoveryResult { None, Restored, Cleaned, DeferredGameRunning, DeferredLocked }
    /// <summary>
    /// WaitingForGame and Retry both hold the update back. NotReady means no installable update is
    /// present.
    /// </summary>
    public enum UpdateStatus { Ready, WaitingForGame, Retry, NotReady }

    /// <summary>
    /// Callbacks the update process uses to report progress, check whether
    /// the game is running and persist the installed revision.
    /// </summary>
    public interface IUpdateHost
    {
        /// <summary>
        /// progress is passed straight through to the host. canPlay tells the host whether starting
        /// the game is allowed at this point of the update.
        /// </summary>
        void Report(string title, string detail, int progress, bool canPlay);
        void Trace(string message);
        bool GameRunning();
        bool Developer { get; }
        /// <summary>
        /// This returns the revision installed on this machine, so several launcher instances agree
        /// on the current state.
        /// </summary>
        long SharedInstalledRevision();
        Task<bool> HandleDeveloper(Feed feed);
        void SaveRevision(long revision);
    }

    /// <summary>
    /// The launcher's RSA public key in XML form, compiled into the launcher.
    /// </summary>
    internal static class PublicKey
    {
        /// <summary>
        /// The key holds only the modulus and exponent, so it can verify signatures but not create
        /// them.
        /// </summary>
        internal const string Value = "<RSAKeyValue><Modulus>4sbiEvCqkxEkqpB2BDWK/Z9pTNb0XkFF4uu1dlBIyRimHHsHatZW6ZLibzBMRgC4l6hQg4DtXEIexI4zqSN239lYYQQl0GF046cCPL1CA/25L6Y9+ZJDNaUU8ATAEvUx0ovIVwlU/2fJgl8t+aFy8f31APB2iOKj6mH3c0EQncBw35ZKpCqh2WRXvvoiETBluoMbIYE2/hBUgcmxHOiQLPhUHiRSr0oDMYWwFWtF8Siw0uVeWnC6nN29XvC4dJOmmTY/U+MeuRkKaLzc3VS5+Qbq47qW2okgZxJy81nebvzsYP8JaGzo59fiLy5kvX8XZ4hvxe1R1vKZHTD7zzpj+/JJ7PGyl0xQLDNsX9bXsgPdpAeHrQp/sR3Zumzub5RDl9I3s5GsTjl+LQn/5+osFVrxNW1HmT5pcgaKawQRQ2p4dq3KgwNIXxuY6tdAEVyYZqwVvS4dHdSLDzmMF00hfFRro49m8pSbSaHw2SDnf6Tn6mMbfUXNZoYghfM8jV3Z</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
