using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace KnoxActiv.Tests
{
    public sealed class SteamGateTests : IDisposable
    {
        private readonly TestFolder dir = new TestFolder();
        private readonly List<string> started = new List<string>();
        private int checks, pauses;

        public void Dispose() { dir.Dispose(); }

        private Task Gate(int runningFromCheck, Func<string> locate, int attempts)
        {
            return SteamGate.EnsureAsync(() => ++checks >= runningFromCheck, locate, started.Add,
                () => { pauses++; return Task.CompletedTask; }, attempts);
        }

        [Fact]
        public async Task StartsSteamOnceThenWaitsUntilItRuns()
        {
            string steam = dir.File("Steam/steam.exe", "");

            await Gate(4, () => steam, 45);

            Assert.Equal(new[] { steam }, started);
            Assert.Equal(3, pauses);
        }

        [Fact]
        public async Task ReturnsAtOnceWhenSteamRuns()
        {
            await Gate(1, () => { throw new InvalidOperationException("not looked up"); }, 45);

            Assert.Empty(started);
            Assert.Equal(0, pauses);
        }

        [Fact]
        public async Task ThrowsWhenSteamCannotBeLocated()
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => Gate(int.MaxValue, () => null, 45));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Gate(int.MaxValue, () => System.IO.Path.Combine(dir.Path, "absent", "steam.exe"), 45));

            Assert.Empty(started);
        }

        [Fact]
        public async Task ThrowsOnceTheAttemptsRunOut()
        {
            string steam = dir.File("Steam/steam.exe", "");

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Gate(int.MaxValue, () => steam, 3));

            Assert.Contains("Steam ne semble pas démarré", error.Message);
            Assert.Single(started);
            Assert.Equal(3, pauses);
        }
    }
}
