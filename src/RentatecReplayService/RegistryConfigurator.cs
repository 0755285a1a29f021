/*
 * Writes the integer as a DWORD through the Win32 Registry helper, which takes a full key name
 * that begins with a root hive.
 */
using Microsoft.Win32;
using RentatecReplayService.Interfaces;

namespace RentatecReplayService.Services;

public class RegistryConfigurator : IRegistryConfigurator
{
    public void SetValue(string keyName, string valueName, int value)
    {
        Registry.SetValue(keyName, valueName, value, RegistryValueKind.DWord);
    }
}
