/*
 * Carries a Google account's token, id, name and photo link from the platform renderer to the
 * shared code.
 */
using System;

namespace Hermes.Forms
{
    /// <summary>What a Google sign-in returns to GoogleLoginView.Completed.</summary>
    public class GoogleLoginResult : EventArgs
    {
        public string IdToken { get; set; }
        public string UserID { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }

        /// <summary>
        /// IdToken and ImageUrl are left out of the text.
        /// </summary>
        public override string ToString() => $"[GoogleLoginResult: UserID={UserID}, Name={Name}]";
    }
}
