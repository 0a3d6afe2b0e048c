using System;
using System.Threading.Tasks;

namespace Melromex.Controller {
    /// <summary>What a session says to its screen, and what a screen says back.</summary>
    public interface IControllerLink : IDisposable {
        /// <summary>A text message arrived from the device.</summary>
        event Action<string> OnText;
        /// <summary>A frame arrived from the device.</summary>
        event Action<byte[]> OnBinary;
        /// <summary>
        /// Raised when the session to the device ends for good.
        /// </summary>
        event Action OnSessionLost;
        /// <summary>
        /// Raised while the link is trying to reach the device again.
        /// </summary>
        event Action OnReconnecting;

        /// <summary>Sends a JSON control message.</summary>
        Task SendJsonAsync(object message);

        /// <summary>Whether the device could currently accept a tap or a key.</summary>
        bool? LastInputAvailable { get; }
    }
}
