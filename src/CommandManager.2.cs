/*
 * Queues command packets and posts them as JSON to the server's packet-execute endpoint, either
 * batched once a second or one at a time. AddPacket fills the shared packets list; SendPackets,
 * started by Start, moves everything queued into one PacketPayload stamped with the session's
 * player and key, then clears the list. SendImmediate sends a single packet the same way and
 * leaves the queue alone. CreateRequest's response handler matches each returned key to a packet
 * id and runs that packet's validate delegate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;
using BestHTTP;

[AdvancedInspector(InspectDefaultItems = true)]
public partial class CommandManager : Singleton<CommandManager>
{
    public CommandManager() 
    {
        this.packets = new List<Packet>();
    }

    public partial class PacketPayload
    {
        public PacketPayload()
        {
            this.packets = new List<Packet>();
        }
    }

    public partial class Packet
    {
        public Packet()
        {
            // A fresh GUID per packet is the key the response handler uses to find this packet
            // among the server's results.
            this.id = Guid.NewGuid().ToString();
            this.commands = new List<Command>();
        }
    }

    public partial class Command
    {
        public Command()
        {
            args = new Dictionary<string, object>();
        }
    }

    public void AddPacket(Packet packet)
    {
        packets.Add(packet);
    }

    void Start()
    {
        // SendPackets is called by name, at once and then every second, so renaming that method
        // stops batching without a compile error.
        InvokeRepeating("SendPackets", 0f, 1f);
    }

    public void SendImmediate(Packet packet)
    {
        PacketPayload payload = new PacketPayload();
        payload.player = Session.Instance.PlayerId;
        payload.sessionKey = Session.Instance.SessionKey;
        payload.packets.Add(packet);
        HTTPRequestManager.Instance.AddRequest(CreateRequest(payload), true);
    }

    HTTPRequest CreateRequest(PacketPayload payload)
    {
        HTTPRequest httpRequest = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/packet/execute")), HTTPMethods.Post, (request, response) =>
        {
            Debug.Log("SuperPacket response:");
            Debug.Log(response.DataAsText);

            var responses = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

            foreach( var key in responses.Keys )
            {
                Debug.Log("Packet: " + key);

                // The search runs over the payload captured by this closure, not the live queue,
                // which SendPackets has already cleared by the time a response arrives.
                var packet = payload.packets.Find(x => x.id == key);

                if (packet == null )
                {
                    Debug.LogError("Couldn't find packet with id " + key + " - this is BAD");
                    continue;
                }

                // A packet with no validate delegate is accepted whatever the server returns for
                // it; a false result sends "Failure" to the session's StateMachine.
                if( packet.validate != null && packet.validate(responses[key]) == false )
                {
                    Debug.Log("Packet failed to validate - consistency failure!!");
                    foreach (var c in packet.commands) { Debug.Log(c.cmd); }
					Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
                }

            }
        });

        httpRequest.RawData = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
        Debug.Log("Sending command to server:");
		Debug.Log(JsonConvert.SerializeObject(payload.packets));
        httpRequest.AddHeader("Content-Type", "application/json");
        return httpRequest;
    }

    void SendPackets()
    {
        if (packets.Count == 0)
        {
            return;
        }

        PacketPayload payload = new PacketPayload();
        payload.player = Session.Instance.PlayerId;
        payload.sessionKey = Session.Instance.SessionKey;

        foreach (Packet p in packets)
        {
            payload.packets.Add(p);
        }

        HTTPRequestManager.Instance.AddRequest(CreateRequest(payload),true);

        // The payload already holds its own list of these packets, so clearing here only empties
        // the queue; packets added later go in the next batch.
        packets.Clear();
    }
}
