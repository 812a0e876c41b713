using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ProvisioningCache.Core;
using StandIn;
using UnityEngine;
using Xunit;

namespace ProvisioningCache.Tests.Game
{
    /// <summary>The stand-in game booted with the plug-in, played as the example plays it, with what it printed.</summary>
    sealed class Play : IDisposable
    {
        public readonly List<string> Lines = new List<string>();
        public readonly Host Game;
        public Play() => Game = Host.Boot(typeof(Plugin).Assembly, Lines.Add);
        public void Dispose() => Game.Dispose();

        public CacheState State => Plugin.Instance.Session.State;
        public bool WindowOpen => Plugin.Instance.Window.IsOpen;
        public int Count(string item) => Game.Player.GetInventory().CountItems("$item_" + item.ToLowerInvariant());
        public bool Said(string text) => Lines.Any(line => line.Contains(text));

        /// <summary>Builds the local player's cache, waits for the server to register it and opens it.</summary>
        public void OwnCache(int coins = 0)
        {
            Game.Give("Wood", 20); Game.Give("Stone", 10);
            if (coins > 0) Game.Give("Coins", coins);
            Assert.True(Game.Build("Provisioning Cache"));
            Game.Wait(3);
            Assert.True(Game.Use());
        }

        /// <summary>The number Screen gives the control with this caption, the first one after the line "after" when given.</summary>
        public int Number(string caption, string after = null)
        {
            var lines = Game.Screen().Split('\n').SkipWhile(line => after != null && line != after);
            foreach (string line in lines)
            {
                Match m = Regex.Match(line, @"^[\[<](\d+)[\]>] (.*)$");
                if (m.Success && (m.Groups[2].Value == caption || caption == null)) return int.Parse(m.Groups[1].Value);
            }
            throw new InvalidOperationException("No control " + caption + " on screen:\n" + Game.Screen());
        }

        public void Click(string caption, string after = null) => Assert.True(Game.Click(Number(caption, after)));

        public Transform Find(string name) => Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy);
    }
}
