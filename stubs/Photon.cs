// Stand-in for Photon PUN and its realtime client. There is one player per process here: RaiseEvent
// keeps what it sends in SentEvents for the host's part to read, and the host's part hands events in
// as received with NetworkingClient.ReceiveEvent. The master flag and actor number are set by hand.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
        public static readonly SendOptions SendUnreliable = new() { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public sealed class Player
    {
        public int ActorNumber { get; set; } = 1;
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>
        /// Stand-in only: delivers an event as received from the given actor.
        /// </summary>
        public void ReceiveEvent(byte code, object content, int sender) =>
            EventReceived?.Invoke(new EventData { Code = code, CustomData = content, Sender = sender });
    }
}

namespace Photon.Pun
{
    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
    }

    public static class PhotonNetwork
    {
        private static int lastViewId;
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> SentEvents = new();
        public static double Time => UnityEngine.Time.unscaledTime;
        public static bool IsMasterClient { get; set; } = true;
        public static Player LocalPlayer { get; } = new();
        public static LoadBalancingClient NetworkingClient { get; } = new();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            SentEvents.Add((eventCode, eventContent, raiseEventOptions.Receivers));
            return true;
        }

        /// <summary>
        /// Loads the prefab through Resources, as Photon's default pool does, and gives the copy's
        /// PhotonView a new view ID.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject copy = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(prefabName), position, rotation);
            PhotonView view = copy.GetComponent<PhotonView>() ?? copy.AddComponent<PhotonView>();
            view.ViewID = ++lastViewId;
            return copy;
        }
    }
}
