/*
 * Describe maps a server licence code to an Advice: a LicenseStatus, a headline, a suggested next
 * step, and flags for which ways out the UI should offer. The switch compares the code exactly and
 * case-sensitively, several codes share one branch, and anything unmatched (including a null code)
 * reaches a generic fallback that can carry the server's own text. StatusFor reuses Describe and
 * keeps only the status, so the status shown and the status stored never come from different
 * tables.
 */
using System;

namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Turns a licence code from the server into the sentence a person should read.
    ///
    /// The codes themselves are part of the API contract and stay untouched, so this is
    /// purely a presentation layer. It lives in Core rather than the UI because what a code
    /// *means* and what the user is offered as a way out ("Open billing", "Release a device")
    /// are decisions, not widgets, and they need to be testable without standing up a window.
    /// </summary>
    public static class LicenseMessages
    {
        /// <param name="code">The server's code. Anything unrecognised falls through to the
        /// server's own message, because that message is usually better than ours.</param>
        public static Advice Describe(string code, string? serverMessage = null)
        {
            // A code in another case, such as "License_Expired", matches nothing here and gets the
            // Invalid fallback below.
            switch (code)
            {
                // This is the only branch that yields Unknown, the same status LicenseService uses
                // when no key is held at all.
                case "missing_license":
                    return new Advice
                    {
                        Status = LicenseStatus.Unknown,
                        Headline = "You are not signed in.",
                        WhatToDo = "Sign in with your licence key to use the library.",
                        OfferSignIn = true,
                    };

                // Sign-in is offered because the key itself was rejected and another can be typed
                // in.
                case "license_not_found":
                    return new Advice
                    {
                        Status = LicenseStatus.Invalid,
                        Headline = "That licence key was not recognised.",
                        WhatToDo = "Check the key against your purchase email and try again. Keys never contain the letters I or O, or the digits 0 or 1.",
                        OfferSignIn = true,
                    };

                case "license_wrong_product":
                    return new Advice
                    {
                        Status = LicenseStatus.Invalid,
                        Headline = "That key belongs to a different product.",
                        WhatToDo = "Use the key from your CADBlockStudio purchase email.",
                        OfferSignIn = true,
                    };

                // Shares Expired with maintenance_expired, so StatusFor cannot tell the two apart;
                // only the headline and advice differ.
                case "license_expired":
                    return new Advice
                    {
                        Status = LicenseStatus.Expired,
                        Headline = "This licence has expired.",
                        WhatToDo = "Renew it to carry on. Your saved settings and favourites are kept.",
                        OfferManageBilling = true,
                    };

                // PastDue comes only from this code.
                case "subscription_inactive":
                    return new Advice
                    {
                        Status = LicenseStatus.PastDue,
                        Headline = "Your subscription is not active.",
                        WhatToDo = "Open your billing page to update the card or restart the subscription.",
                        OfferManageBilling = true,
                    };

                case "maintenance_expired":
                    return new Advice
                    {
                        Status = LicenseStatus.Expired,
                        Headline = "This version is newer than your maintenance covers.",
                        WhatToDo = "Renew maintenance, or install the version your licence covers.",
                        OfferManageBilling = true,
                    };

                // Both suspension codes get one answer, and no Offer flag is set, so the user is
                // pointed at support only.
                case "license_suspended":
                case "company_suspended":
                    return new Advice
                    {
                        Status = LicenseStatus.Blocked,
                        Headline = "This licence has been suspended.",
                        WhatToDo = "Contact support and we will sort it out with you.",
                    };

                // The only branch that sets OfferReleaseDevice; billing is offered as well, so two
                // actions can appear together.
                case "device_limit_reached":
                    return new Advice
                    {
                        Status = LicenseStatus.SeatLimit,
                        Headline = "This licence is already in use on its maximum number of computers.",
                        WhatToDo = "Release a computer you no longer use, or add a seat.",
                        OfferReleaseDevice = true,
                        OfferManageBilling = true,
                    };

                // Shares NotEntitled with the entitlement codes below but keeps its own text,
                // because this limit resets by itself.
                case "usage_limit_reached":
                    return new Advice
                    {
                        Status = LicenseStatus.NotEntitled,
                        Headline = "You have reached this plan's limit for the period.",
                        WhatToDo = "It resets at the start of the next period, or you can move to a larger plan.",
                        OfferManageBilling = true,
                    };

                // Three entitlement codes collapse into one identical Advice.
                case "module_not_entitled":
                case "feature_not_entitled":
                case "asset_tier_not_entitled":
                    return new Advice
                    {
                        Status = LicenseStatus.NotEntitled,
                        Headline = "Your plan does not include this.",
                        WhatToDo = "Upgrade your plan to use it. Everything else keeps working.",
                        OfferManageBilling = true,
                    };

                // Invalid like the key errors above, but without OfferSignIn, since a new key
                // would not change the installed version.
                case "version_blocked":
                case "version_below_min":
                    return new Advice
                    {
                        Status = LicenseStatus.Invalid,
                        Headline = "This version of CADBlockStudio is not covered by your licence.",
                        WhatToDo = "Install the current version and try again.",
                    };

                case "region_restricted":
                    return new Advice
                    {
                        Status = LicenseStatus.Blocked,
                        Headline = "This licence cannot be used in this region.",
                        WhatToDo = "Contact support if you have moved or are travelling.",
                    };

                // All three service-side failures read as Offline rather than as a problem with
                // the user's licence.
                case "licensing_error":
                case "licensing_unreachable":
                case "licensing_unconfigured":
                    return new Advice
                    {
                        Status = LicenseStatus.Offline,
                        Headline = "We could not reach the licence service.",
                        WhatToDo = "Check your internet connection. If it persists, it is on our side — try again shortly.",
                    };
            }

            // Fallback for any unmatched code: Invalid with sign-in offered. A server message with
            // visible text replaces the generic advice after trimming, so "  Key revoked. "
            // becomes "Key revoked.", while null, "" or "   " give the default sentence.
            return new Advice
            {
                Status = LicenseStatus.Invalid,
                Headline = "Your licence could not be verified.",
                WhatToDo = string.IsNullOrWhiteSpace(serverMessage)
                    ? "Sign in again, and contact support if it keeps happening."
                    : serverMessage!.Trim(),
                OfferSignIn = true,
            };
        }

        /// <summary>
        /// Passes no server message, so only Status matters; any unrecognised code gives Invalid.
        /// </summary>
        public static LicenseStatus StatusFor(string code) => Describe(code).Status;

        /// <summary>
        /// A plain mutable result; when it is built directly, Status defaults to Invalid and the
        /// texts to empty strings.
        /// </summary>
        public sealed class Advice
        {
            public LicenseStatus Status { get; set; } = LicenseStatus.Invalid;
            public string Headline { get; set; } = "";
            public string WhatToDo { get; set; } = "";
            /// <summary>
            /// The three Offer flags are independent and more than one may be true.
            /// </summary>
            public bool OfferReleaseDevice { get; set; }
            public bool OfferManageBilling { get; set; }
            public bool OfferSignIn { get; set; }
        }
    }
}
