/*
 * Runs one command over SSH.NET. It builds the connection from a key file and/or password,
 * connects, runs the command, passes the output to the callbacks, and always disconnects. The
 * blocking connect and execute calls run on the thread pool, and the token is handed to Task.Run.
 */
using Renci.SshNet;

namespace MelnoLia.Agent.Plugins.Ssh;

public interface ISshExecutor
{
    Task<SshExecResult> ExecuteAsync(SshExecRequest request, CancellationToken cancellationToken);
}

public sealed record SshExecRequest(
    string Host,
    int Port,
    string Username,
    string Command,
    string? Password = null,
    string? PrivateKeyPath = null,
    Action<string>? OnStdout = null,
    Action<string>? OnStderr = null,
    TimeSpan? Timeout = null);

public sealed record SshExecResult(int ExitCode, string Stdout, string Stderr);

public sealed class SshExecutor : ISshExecutor
{
    public async Task<SshExecResult> ExecuteAsync(SshExecRequest request, CancellationToken cancellationToken)
    {
        var connectionInfo = BuildConnectionInfo(request);
        using var client = new SshClient(connectionInfo);
        // One Timeout value serves both connect and command; 10 seconds gives each 10 seconds,
        // while null gives 30 seconds and 5 minutes.
        client.ConnectionInfo.Timeout = request.Timeout ?? TimeSpan.FromSeconds(30);

        await Task.Run(() => client.Connect(), cancellationToken).ConfigureAwait(false);

        try
        {
            var cmd = client.CreateCommand(request.Command);
            cmd.CommandTimeout = request.Timeout ?? TimeSpan.FromMinutes(5);
            var stdout = await Task.Run(() => cmd.Execute(), cancellationToken).ConfigureAwait(false);

            // Output reaches the callbacks once, whole, after the command ends, not line by line.
            request.OnStdout?.Invoke(stdout);
            if (!string.IsNullOrEmpty(cmd.Error))
                request.OnStderr?.Invoke(cmd.Error);

            // A missing exit status becomes -1, which the job handler reports as a failure.
            return new SshExecResult(cmd.ExitStatus ?? -1, stdout, cmd.Error);
        }
        finally
        {
            // Disconnect errors are dropped so they cannot replace the result or an exception from
            // the command.
            try { client.Disconnect(); } catch { /* swallow */ }
        }
    }

    private static Renci.SshNet.ConnectionInfo BuildConnectionInfo(SshExecRequest request)
    {
        var methods = new List<AuthenticationMethod>();
        // When both are given, the key method is listed before the password.
        if (!string.IsNullOrEmpty(request.PrivateKeyPath))
        {
            var keyFile = new PrivateKeyFile(request.PrivateKeyPath);
            methods.Add(new PrivateKeyAuthenticationMethod(request.Username, keyFile));
        }
        if (!string.IsNullOrEmpty(request.Password))
            methods.Add(new PasswordAuthenticationMethod(request.Username, request.Password));

        // Throws before any connection is tried when neither credential is present.
        if (methods.Count == 0)
            throw new InvalidOperationException("No SSH authentication method supplied (password or key path).");

        return new Renci.SshNet.ConnectionInfo(request.Host, request.Port, request.Username, methods.ToArray());
    }
}
