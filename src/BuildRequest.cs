/*
 * Holds the inputs for one build as an immutable record with value-based equality.
 */
namespace ZenraNor.InstallerBuilder;

public sealed record BuildRequest(
    string ClientRepository,
    string ServerRepository,
    string AndroidOutputDirectory,
    string Version,
    bool RequireCleanRepositories,
    BuildTarget Target);
