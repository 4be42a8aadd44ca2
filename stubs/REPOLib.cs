// Stand-in for the REPOLib helper library (REPOLib.Modules), which is not on this machine: networked
// events over the Photon stand-in, and player upgrades whose levels the game's shop sells.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib.Modules
{
    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new() { Receivers = ReceiverGroup.Others };
    }

    public class NetworkedEvent
    {
        static byte _nextCode = 1;
        /// <summary>Every event created, by name, so the host can address one.</summary>
        public static readonly Dictionary<string, NetworkedEvent> ByName = new();
        public string Name { get; }
        public byte EventCode { get; }

        public NetworkedEvent(string name, Action<EventData> handler)
        {
            Name = name;
            EventCode = _nextCode++;
            ByName[name] = this;
            PhotonNetwork.EventReceived += e => { if (e.Code == EventCode) handler(e); };
        }

        public void RaiseEvent(object content, RaiseEventOptions options, SendOptions sendOptions) =>
            PhotonNetwork.RaiseEvent(EventCode, content, options, sendOptions);
    }

    public class PlayerUpgrade
    {
        readonly Dictionary<PlayerAvatar, int> _levels = new();
        public string UpgradeId { get; }
        public Item Item { get; }
        public PlayerUpgrade(string id, Item item) { UpgradeId = id; Item = item; }

        public int GetLevel(PlayerAvatar player) => player != null && _levels.TryGetValue(player, out int l) ? l : 0;

        /// <summary>Stand-in only: the game's shop sells the player one level.</summary>
        public void AddLevel(PlayerAvatar player) => _levels[player] = GetLevel(player) + 1;
    }

    public static class Upgrades
    {
        public static readonly Dictionary<string, PlayerUpgrade> PlayerUpgrades = new();

        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> initUpgrade, Action<PlayerAvatar, int> startUpgrade)
        {
            item ??= new Item();
            item.name = upgradeId;
            return PlayerUpgrades[upgradeId] = new PlayerUpgrade(upgradeId, item);
        }
    }
}
