/*
 * Abstracts registry reads: whether the registry is available, one named value under a key, and a
 * key's subkey names.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ArenaMapPort.Shared;

internal interface IRegistryProbe
{
    bool IsAvailable { get; }

    string GetValue(string keyName, string valueName);

    string[] GetSubKeyNames(string keyName);
}
