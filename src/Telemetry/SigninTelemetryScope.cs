/*
 * Records sign-in, MFA and sign-out work as activities of one ActivitySource. The Run methods wrap
 * a delegate in an activity named after the step and mark it Ok on success. On an exception they
 * tag its type and mark Error unless the predicate calls it expected, then rethrow. The Complete
 * methods record a single instant activity with a result tag. SessionTelemetryScope keeps a
 * session activity open for its lifetime and hands out a SigninTelemetryScope on the same source.
 */
using System.Diagnostics;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Telemetry;

public enum SigninControllerPhase
{
    Initialize,
    Authentication,
    Authorize,
    VpnCertificate
}

public enum SigninResult
{
    Success,
    Failure,
    Cancelled
}

/// <summary>
/// Traces one sign-in: each controller phase and the MFA challenge become activities.
/// </summary>
public class SigninTelemetryScope(ActivitySource activitySource)
{
    /// <summary>
    /// The untyped overload returns true from its wrapper so both forms share RunAsync&lt;T&gt;.
    /// The name holds the enum member, so Authorize gives signin.controller.Authorize.
    /// </summary>
    public Task RunControllerPhaseAsync(SigninControllerPhase phase, Func<Task> action, Func<Exception, bool>? isExpectedException = null) =>
        RunAsync($"signin.controller.{phase}", async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }, isExpectedException);

    public Task<T> RunControllerPhaseAsync<T>(SigninControllerPhase phase, Func<Task<T>> action, Func<Exception, bool>? isExpectedException = null) =>
        RunAsync($"signin.controller.{phase}", action, isExpectedException);

    public Task RunControllerMfaChallengeAsync(Func<Task> action) =>
        RunAsync("signin.controller.mfa_challenge", async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }, null);

    public Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action) =>
        RunAsync("signin.controller.mfa_challenge", action, null);

    /// <summary>
    /// Sign-in ends once the session shows connected.
    /// </summary>
    public void CompleteSigninForConnectionStatus(ConnectionStatus connectionStatus)
    {
        // The activity starts and is disposed at once, so it marks a moment. StartActivity returns
        // null when nothing listens to the source, hence the null checks.
        using var activity = activitySource.StartActivity("signin.complete");
        activity?.SetTag("connection.status", connectionStatus.ToString());
    }

    public Task RunSignoutAsync(Func<Task> action) =>
        RunAsync("signout", async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }, null);

    public void CompleteControllerMfa(SigninResult result)
    {
        using var activity = activitySource.StartActivity("signin.controller.mfa");
        activity?.SetTag("signin.result", result.ToString());
    }

    private async Task<T> RunAsync<T>(string name, Func<Task<T>> action, Func<Exception, bool>? isExpectedException)
    {
        using var activity = activitySource.StartActivity(name);
        try
        {
            var result = await action().ConfigureAwait(false);
            activity?.SetStatus(ActivityStatusCode.Ok);
            return result;
        }
        catch (Exception e)
        {
            // A null predicate, or one that returns false, counts as an error. An expected
            // exception still rethrows but leaves the span Ok.
            var expected = isExpectedException?.Invoke(e) == true;
            activity?.SetStatus(expected ? ActivityStatusCode.Ok : ActivityStatusCode.Error, e.Message);
            activity?.SetTag("exception.type", e.GetType().Name);
            // A bare throw keeps the original stack, and the using disposes the activity on the
            // way out.
            throw;
        }
    }
}

/// <summary>
/// Traces a piece of work as an activity of the client's source.
/// </summary>
public static class StratusTelemetry
{
    private static readonly ActivitySource Source = new(TelemetryBootstrapper.SourceName);

    public static T RunActivityWithCurrentMetadata<T>(string name, Func<T> action)
    {
        // The action runs while this activity is current, so activities it starts become its
        // children.
        using var activity = Source.StartActivity(name);
        return action();
    }
}

/// <summary>
/// Traces one session from its start to its end, with its sign-in.
/// </summary>
public sealed class SessionTelemetryScope : IAsyncDisposable
{
    private readonly Activity? _session;

    public SessionTelemetryScope(ActivitySource activitySource, string profileName)
    {
        // Stays open until DisposeAsync, so sign-in activities started meanwhile in the same async
        // flow can become its children.
        _session = activitySource.StartActivity("session");
        _session?.SetTag("profile.name", profileName);
        Signin = new SigninTelemetryScope(activitySource);
    }

    public SigninTelemetryScope Signin { get; }

    public ValueTask DisposeAsync()
    {
        _session?.Dispose();
        return ValueTask.CompletedTask;
    }
}
