/*
 * Wraps the signing, authentication and activation services behind small static calls that return
 * plain result objects. Status builds a snapshot of the approval state, and the two superadmin
 * checks read flags straight from the authentication service. Activate checks and normalises the
 * four activation fields before handing them to the activator. Validation problems come back as
 * text in ReturnClassBool rather than as exceptions.
 */
using System;
using Pelmemex.Blackberry.Services;

namespace Pelmemex.Blackberry.BusinessLogic
{
    /// <summary>
    /// Helpers for Data Integrity status and activation. Delegates to <see cref="SigningService"/>,
    /// <see cref="AuthenticationService"/> and <see cref="DataIntegrityActivator"/>.
    /// </summary>
    public static class IntegrityUtils
    {
        /// <summary>Data integrity approval status.</summary>
        public sealed class IntegrityStatusResponseDto
        {
            public bool Approved { get; set; }
            public string? ApprovalTime { get; set; }
            public string? OlinkPublicKey { get; set; }
            public string? OlinkApprovalSignature { get; set; }
            public string? VerifyingPublicKey { get; set; }
            public string? Organization { get; set; }
        }

        /// <summary>Activation request data.</summary>
        public sealed class IntegrityActivationRequestDto
        {
            public string IntegrityKey { get; set; } = string.Empty;
            public string OlinkApprovalSignature { get; set; } = string.Empty;
            /// <summary>Parsed as <see cref="DateTimeOffset"/> then converted to UTC <see cref="System.DateTime"/> for <see cref="DataIntegrityActivator.Activate"/>.</summary>
            public string SignatureDate { get; set; } = string.Empty;
            public string OrganizationName { get; set; } = string.Empty;
        }

        public class ReturnClassBool
        {
            public bool Result { get; set; }
            public string Problem { get; set; }
        }

        /// <summary>
        /// A null signing service is tolerated: every string property comes back null and Approved
        /// falls back to false, so callers get a not-approved status instead of an exception.
        /// Approved is worked out by verifying the signature again on each call.
        /// </summary>
        public static IntegrityStatusResponseDto Status(SigningService signingService)
        {
            return new IntegrityStatusResponseDto
            {
                Approved = signingService?.VerifyOlinkSignatureOfPublicKey() ?? false,
                ApprovalTime = signingService?.ApprovalTime,
                OlinkPublicKey = signingService?.OlinkPublicKey,
                OlinkApprovalSignature = signingService?.ApprovalSignature,
                VerifyingPublicKey = signingService?.VerifyingPublicKey,
                Organization = signingService?.Organization,
            };
        }

        /// <summary>
        /// Unlike Status, both superadmin checks read the service directly, so a null service
        /// throws a NullReferenceException.
        /// </summary>
        public static bool IsSuperadminConfigMode(AuthenticationService authenticationService)
        {
            return authenticationService.IsSuperadminConfigMode; 
        }

        public static bool IsSuperadminSetupDone(AuthenticationService authenticationService)
        {
            return authenticationService.IsSuperadminSetupDone;
        }

        /// <summary>
        /// Applies activation material (private key + signed metadata). Does not use superadmin wizard state.
        /// </summary>
        /// <param name="request">Activation fields, validated for non-empty required parts.</param>
        /// <param name="dataIntegrityActivator">Performs the activation.</param>
        public static ReturnClassBool Activate(IntegrityActivationRequestDto request, DataIntegrityActivator dataIntegrityActivator)
        {
            // Result stays false on every early return, so callers read Problem to learn why.
            var ret = new ReturnClassBool();
            ret.Problem = "";
            ret.Result = false;

            if (string.IsNullOrEmpty(request.IntegrityKey) 
                || string.IsNullOrEmpty(request.OlinkApprovalSignature)
                || string.IsNullOrEmpty(request.SignatureDate) 
                || string.IsNullOrEmpty(request.OrganizationName))
            {
                ret.Problem = "All fields must be set";
                return ret;
            }

            // The value is trimmed before parsing. A value with an explicit offset is shifted to
            // UTC, so 12:00+02:00 becomes 10:00 UTC. A value without an offset is read as local
            // time before conversion.
            if (!DateTimeOffset.TryParse(request.SignatureDate.Trim(), out DateTimeOffset signaturedate))
            {
                ret.Problem = "Invalid format of the approval signature date";
                return ret;
            }
            var sdate = signaturedate.UtcDateTime;

            // Fields are trimmed only here, after the emptiness check, so a field made only of
            // spaces passes that check and arrives as an empty string. Result is whatever the
            // activator reports, and Problem stays empty.
            ret.Result = dataIntegrityActivator.Activate(request.IntegrityKey.Trim(), 
                                                         request.OlinkApprovalSignature.Trim(), 
                                                         sdate,  
                                                         request.OrganizationName.Trim());

            return ret;
        }
    } 
}
