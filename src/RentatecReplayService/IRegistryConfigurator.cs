/*
 * Declares a single write of an integer value to a named registry key.
 */
namespace RentatecReplayService.Interfaces;

public interface IRegistryConfigurator
{
    void SetValue(string keyName, string valueName, int value);
}
