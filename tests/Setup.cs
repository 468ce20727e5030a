using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The kit, the mod and the stand-ins keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanlaVex.Tests
{
    /// <summary>What the engine logged while it is alive.</summary>
    internal sealed class Logs : IDisposable
    {
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> All = new List<string>();

        public Logs() { Application.logMessageReceived += Got; }

        public void Dispose() { Application.logMessageReceived -= Got; }

        private void Got(string text, string stack, LogType type)
        {
            All.Add(text);
            if (type != LogType.Log) { Warnings.Add(text); }
        }
    }
}
