/*
 * Exception for prefab lookup failures, carrying only a message.
 */
namespace SolbeTec.Resources.Resources.Prefabs;

using System;

public class PrefabException : Exception
{
    public PrefabException(string message)
        : base(message)
    {
    }
}
