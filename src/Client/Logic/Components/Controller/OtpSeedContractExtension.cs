/*
 * Turns the controller's OTP initialization response into a seed object. The kind is chosen by the
 * response's Type string, and the fields that kind needs are checked first. A null response or a
 * known type missing its required fields throws InvalidDataException. Any unrecognized type yields
 * a NoSeed carrying only the input type.
 */
using System.IO;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

public static class OtpSeedContractExtension
{
    public static UserAction.Types.Otp.IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        if (otpInitializationResponseContract == null)
        {
            // Throws rather than returning a seed, so callers never receive a null.
            throw new InvalidDataException("OTP initialization response is null.");
        }

        // String matching is exact and case-sensitive; a null or unlisted Type falls to the
        // default branch.
        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                // Barcode is not checked and may be passed on as null.
                if (otpInitializationResponseContract.Secret == null
                    || otpInitializationResponseContract.OtpAuthUrl == null
                    || otpInitializationResponseContract.InputType == null)
                {
                    throw new InvalidDataException("Missing required Secret OTP fields.");
                }
                Log.Info("New OTP Secret is received.");
                return new UserAction.Types.Otp.SecretOtp(otpInitializationResponseContract.Secret,
                    otpInitializationResponseContract.Barcode,
                    otpInitializationResponseContract.OtpAuthUrl,
                    otpInitializationResponseContract.InputType);
            case "RadiusChallenge":
                // Only InputType is required; ResponseMessage, State and Timeout are passed
                // through as received.
                if (otpInitializationResponseContract.InputType == null)
                {
                    throw new InvalidDataException("Missing required Radius Challenge fields.");
                }
                Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                return new UserAction.Types.Otp.RadiusChallenge(otpInitializationResponseContract.ResponseMessage,
                    otpInitializationResponseContract.State,
                    otpInitializationResponseContract.Timeout,
                    otpInitializationResponseContract.InputType);
            case "Push":
            {
                Log.Info("Push OTP received.");
                // No fields are checked for Push; SendPassword and Timeout are passed as they are.
                return new PushOtp(otpInitializationResponseContract.SendPassword,
                    otpInitializationResponseContract.Timeout);
            }
            case "Fido2":
            {
                // Only the challenge is required; IsRegistrationFlow is passed as received.
                if (otpInitializationResponseContract.Challenge == null)
                {
                    throw new InvalidDataException("Missing FIDO2 challenge.");
                }
                Log.Info("FIDO2 OTP received.");
                return new FIDO2Otp(otpInitializationResponseContract.Challenge,
                    otpInitializationResponseContract.IsRegistrationFlow);
            }
            default:
                Log.Info("OTP seed is already initialized for this user.");
                // Also reached for a null or misspelled Type, which is then treated as an already
                // initialized seed.
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}
