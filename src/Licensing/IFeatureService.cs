/*
 * Answers feature-name queries and signals when the active set changes.
 */
namespace C64UManager.Core.Licensing;

public interface IFeatureService
{
    bool HasFeature(string feature);
    IReadOnlySet<string> ActiveFeatures { get; }
    event Action? Changed;
}
