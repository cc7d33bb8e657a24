/*
 * Runs "ssh.exec" jobs. The job body is read into SshExecJobInput, and the password and key path
 * come from the credential store only where the job leaves them null. The command then runs
 * through ISshExecutor, and the exit code, stdout and stderr come back as a JSON body. Any
 * exception, including bad JSON or a failed connection, is logged and turned into a failed result
 * carrying the message and an empty body.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MelnoLia.Agent.Abstractions;

namespace MelnoLia.Agent.Plugins.Ssh;

public sealed class SshExecJobHandler : IJobHandler
{
    public const string Capability = "ssh.exec";

    private readonly ISshExecutor _executor;
    private readonly SshCredentialStore _credentials;
    private readonly ILogger<SshExecJobHandler> _logger;

    public SshExecJobHandler(
        ISshExecutor executor,
        SshCredentialStore credentials,
        ILogger<SshExecJobHandler> logger)
    {
        _executor = executor;
        _credentials = credentials;
        _logger = logger;
    }

    public string CapabilityId => Capability;

    public async Task<JobResult> ExecuteAsync(JobEnvelope envelope, IProgress<string> progress, CancellationToken cancellationToken)
    {
        try
        {
            // Web defaults match property names without regard to case, so
            // {"host":"a","command":"ls"} binds; a body of null throws.
            var input = JsonSerializer.Deserialize<SshExecJobInput>(envelope.Body, ArgsJsonOptions)
                        ?? throw new InvalidOperationException("Empty SSH job body.");
            var stored = _credentials.Get(input.Host);
            var host = input.Host;
            var port = input.Port ?? 22;
            var username = input.Username;
            var command = input.Command;
            // An empty string in the job is not null, so it wins over the stored value and the
            // executor then treats it as absent.
            var password = input.Password ?? stored?.Password;
            var keyPath = input.PrivateKeyPath ?? stored?.KeyPath;

            // The prefixes let progress consumers tell the two streams apart.
            void OnStdout(string line) => progress.Report("stdout:" + line);
            void OnStderr(string line) => progress.Report("stderr:" + line);

            // A null TimeoutSeconds leaves the executor's own defaults in force.
            var request = new SshExecRequest(
                Host: host,
                Port: port,
                Username: username,
                Command: command,
                Password: password,
                PrivateKeyPath: keyPath,
                OnStdout: OnStdout,
                OnStderr: OnStderr,
                Timeout: input.TimeoutSeconds is null ? null : TimeSpan.FromSeconds(input.TimeoutSeconds.Value));

            var result = await _executor.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            var body = JsonSerializer.Serialize(new { exitCode = result.ExitCode, stdout = result.Stdout, stderr = result.Stderr });
            // A non-zero exit, for example 127, fails with "SSH exit 127" but still carries the
            // full output body.
            return result.ExitCode == 0
                ? JobResult.Ok(body)
                : JobResult.Fail($"SSH exit {result.ExitCode}", body);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SSH job {JobId} failed", envelope.JobId);
            return JobResult.Fail(ex.Message, string.Empty);
        }
    }

    /// <summary>
    /// Web defaults use camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions ArgsJsonOptions = new(JsonSerializerDefaults.Web);

    public sealed class SshExecJobInput
    {
        public string Host { get; set; } = string.Empty;
        public int? Port { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string? Password { get; set; }
        public string? PrivateKeyPath { get; set; }
        public int? TimeoutSeconds { get; set; }
    }
}
