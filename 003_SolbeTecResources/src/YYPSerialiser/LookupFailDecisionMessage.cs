/*
 * Holds the referrer's path and file id together with the ResourceSymbolicLink it points to, as
 * one readonly value that compares by its members and has no behaviour.
 */
using System.Collections.Concurrent;
using LibYYP.YYPSerialiser;
using SolbeTec.MsgPackSerialisation;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.Json;
using SolbeTec.Resources.Json.FastSerialisation;
using SolbeTec.Resources.Prefabs.ModificationProvider;
using SolbeTec.Resources.Prefabs.ModificationProvider.Prefabs;


namespace SolbeTec.Resources.YYPSerialiser;

public readonly record struct LookupFailDecisionMessage(string ReferrerPath, SerialiserFileId ReferrerFileId, ResourceSymbolicLink ResourceSymbolicLink);
