/*
 * Server configs hold a base address, a node id and a friendly name. Equality and hashing use all
 * three, so a HashSet keeps only one of several equal configs. Preset subclasses choose their
 * address by build configuration. ServerConfigs starts with only the localhost entry.
 */
using System;
using System.Collections.Generic;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.NewDelhi
{
    public class ServerCredentialsBase : IServerConfig, IEquatable<ServerCredentialsBase>
    {
        private const string _plutoIpAddress = "203.0.113.10";
        private const string _macIpAddress = "192.168.101.149";
        private const string _kamateraIpAddress = "203.0.113.20";

        public string BaseAddress { get; set; }
        public int NewDelhiId { get; set; }
        public string FriendlyName { get; set; }

        public bool Equals(ServerCredentialsBase other) =>
            other is not null
            && BaseAddress == other.BaseAddress
            && NewDelhiId == other.NewDelhiId
            && FriendlyName == other.FriendlyName;

        public override bool Equals(object obj) => Equals(obj as ServerCredentialsBase);
        /// <summary>
        /// Hashes the same three fields that Equals compares, joined with "|", so equal configs
        /// always produce equal hashes.
        /// </summary>
        public override int GetHashCode() => $"{BaseAddress}|{NewDelhiId}|{FriendlyName}".GetDeterministicHashCode();
    }

    public class LocalHostServerCredentials : ServerCredentialsBase
    {
        public LocalHostServerCredentials()
        {
            // NewDelhiId is left at 0, which NewDelhiConnectionAuthenticator.PrepareAsync rejects.
            // The debug signer's PrepareAsync doesn't check it.
            BaseAddress = BuildConfigStatics.IsDebug ? "http://localhost:8080/" : "https://localhost:8443/";
            FriendlyName = "local";
        }
    }

    public class RussH : ServerCredentialsBase
    {
        public RussH()
        {
            // In Debug builds this points at the same localhost address as
            // LocalHostServerCredentials, but with node id 9.
            BaseAddress = BuildConfigStatics.IsDebug ? "http://localhost:8080/" : "https://primary.2.engines.example/";
            FriendlyName = "node-b";
            NewDelhiId = 9;
        }
    }

    public class PlutoServerCredentials : ServerCredentialsBase
    {
        public PlutoServerCredentials()
        {
            // Like the localhost preset, this leaves NewDelhiId at 0.
            BaseAddress = BuildConfigStatics.IsDebug ? $"http://192.168.101.144:8080/" : "https://192.168.101.144:8443/";
            FriendlyName = "pluto";
        }
    }

    public static class ServerConfiguration
    {
        /// <summary>
        /// Because of the equality above, two separately constructed LocalHostServerCredentials
        /// count as one entry.
        /// </summary>
        public static HashSet<IServerConfig> ServerConfigs { get; set; } =
        [
            new LocalHostServerCredentials()
        ];
    }
}
