/*
 * Holds which configured backend environment is active and lets it be switched later, starting
 * from a key resolved in the constructor. In a production deployment every resolution is pinned to
 * the fixed environment key, so a selection request cannot move away from it. In any other
 * deployment the requested key is matched case-insensitively against the configured list.
 * GetCurrent turns the selected key into a snapshot, using the key as the display name when none
 * is set.
 */
using brarilia.B2bDesktopConnector.Configuration;
using Microsoft.Extensions.Options;

namespace brarilia.B2bDesktopConnector.Services;

public sealed class DesktopEnvironmentContext
{
    private readonly BrariLiaDesktopOptions _options;
    /// <summary>
    /// Holds a key that matched a configured environment when it was set; construction throws
    /// rather than leave it unresolved.
    /// </summary>
    private string _selectedEnvironmentKey;

    public DesktopEnvironmentContext(IOptions<BrariLiaDesktopOptions> options)
    {
        _options = options.Value;
        _selectedEnvironmentKey = ResolveInitialEnvironmentKey();
    }

    /// <summary>
    /// Any DeploymentType other than "Production" in any casing, including null, counts as a test
    /// deployment.
    /// </summary>
    public bool IsProductionDeployment => string.Equals(
        _options.DeploymentType,
        "Production",
        StringComparison.OrdinalIgnoreCase);

    public bool IsTestDeployment => !IsProductionDeployment;

    public IReadOnlyList<BrariLiaEnvironmentOption> GetAvailableEnvironments() => _options.Environments;

    public string GetSelectedEnvironmentKey() => _selectedEnvironmentKey;

    public ActiveBrariLiaEnvironment GetCurrent()
    {
        var environment = FindEnvironment(_selectedEnvironmentKey)
            ?? throw new InvalidOperationException($"Ambiente '{_selectedEnvironmentKey}' não encontrado.");

        // A blank display name falls back to the key, so key "hml" with no DisplayName shows as
        // "hml".
        return new ActiveBrariLiaEnvironment
        {
            Key = environment.Key,
            DisplayName = string.IsNullOrWhiteSpace(environment.DisplayName) ? environment.Key : environment.DisplayName,
            ApiBaseUrl = environment.ApiBaseUrl,
            AuthServerUrl = environment.AuthServerUrl
        };
    }

    public void SetSelectedEnvironment(string environmentKey)
    {
        // In production the argument is ignored and the fixed key is checked instead, so any key,
        // even an unknown one, succeeds there as long as the fixed environment exists.
        var resolvedKey = ResolveEnvironmentKey(environmentKey);
        if (resolvedKey == null)
        {
            throw new InvalidOperationException($"Ambiente '{environmentKey}' não encontrado.");
        }

        _selectedEnvironmentKey = resolvedKey;
    }

    private string ResolveInitialEnvironmentKey()
    {
        var defaultKey = IsProductionDeployment
            ? _options.FixedEnvironmentKey
            : _options.DefaultTestEnvironmentKey;

        // Fallback chain: the deployment's default key, then the first listed environment, then an
        // exception when the list is empty.
        return ResolveEnvironmentKey(defaultKey)
            ?? _options.Environments.FirstOrDefault()?.Key
            ?? throw new InvalidOperationException("Nenhum ambiente do BrariLia foi configurado.");
    }

    private string? ResolveEnvironmentKey(string? environmentKey)
    {
        if (IsProductionDeployment)
        {
            return FindEnvironment(_options.FixedEnvironmentKey)?.Key;
        }

        return FindEnvironment(environmentKey)?.Key;
    }

    private BrariLiaEnvironmentOption? FindEnvironment(string? environmentKey)
    {
        if (string.IsNullOrWhiteSpace(environmentKey))
        {
            return null;
        }

        // The first entry wins if two entries share a key that differs only in case.
        return _options.Environments.FirstOrDefault(environment =>
            string.Equals(environment.Key, environmentKey, StringComparison.OrdinalIgnoreCase));
    }
}
