/*
 * Queues command packets and posts them in batches to the server's packet-execute endpoint,
 * stamped with the current session's player id and session key. Start schedules SendPackets once a
 * second, and each run moves every queued packet into one payload and empties the queue;
 * SendImmediate posts a single packet at once. Responses are keyed by packet id and checked with
 * each packet's optional validate callback, and a failed check raises a "Failure" event on the
 * session's StateMachine.
 */
using BestHTTP;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.Text;
using UnityEngine;
using Newtonsoft.Json.Linq;
using AdvancedInspector;

[AdvancedInspector (InspectDefaultItems = true)]
public class CommandManager : Singleton<CommandManager>
{
    public class PacketPayload 
    {
        public string player;
        public string sessionKey;
        public List<Packet> packets = new List<Packet>();
    }

    public class Packet
    {
        /// <summary>
        /// Excluded from serialization, so only the id and commands reach the server; the callback
        /// runs locally on that packet's entry in the response.
        /// </summary>
        [JsonIgnore] 
        public Func<object, bool> validate;

        /// <summary>
        /// A fresh GUID per packet; the response handler matches response keys against it.
        /// </summary>
        public string id = Guid.NewGuid().ToString();
        public List<Command> commands = new List<Command>();
    }

    public class Command
    {
        public string cmd;
        public Dictionary<string, object> args = new Dictionary<string, object>();
    }

    private List<CommandManager.Packet> packets = new List<Packet>();

    public void AddPacket (CommandManager.Packet packet) 
    {
        packets.Add (packet);
    }

    private void Start () 
    {
        // The first call happens at once, then once every second.
        InvokeRepeating ("SendPackets", 0.0f, 1.0f);
    }

    public void SendImmediate (CommandManager.Packet packet)
    {
        PacketPayload payload = new PacketPayload();
        payload.player = Session.Instance.PlayerId;
        payload.sessionKey = Session.Instance.SessionKey;
        payload.packets.Add(packet);

        HTTPRequestManager.Instance.AddRequest(CreateRequest(payload));
    }

    private HTTPRequest CreateRequest(PacketPayload payload)
    {
        var request = new HTTPRequest(new Uri(Session.Instance.GetUri("v1/packet/execute")), HTTPMethods.Post, (req, response) => {
            Debug.Log("SuperPacket response:");
            Debug.Log(response.DataAsText);

            Dictionary<string, object> responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

            foreach (var key in responseData.Keys)
            {
                Debug.Log("Packet: " + key);

                // The search covers only this payload's packets, so a response key can only match
                // a packet from the batch it answers.
                Packet packet = payload.packets.Find(x => x.id == key);
                if (packet == null)
                {
                    Debug.LogError("Couldn't find packet with id " + key + " - this is BAD");
                }
                else if (packet.validate != null && !packet.validate(responseData[key]))
                {
                    Debug.Log("Packet failed to validate - consistency failure!!");
                    foreach (CommandManager.Command command in packet.commands)
                    {
                        Debug.Log(command.cmd);
                    }

                    //Send event and let state machine decide what to do
                    Session.Instance.GetComponent<StateMachine>().SendEvent("Failure");
                }
            }
        });

        request.RawData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload));
        
        Debug.Log("Sending command to server:");
        Debug.Log(JsonConvert.SerializeObject(payload));
        
        request.AddHeader("Content-Type", "application/json");

        return request;
    }

    private void SendPackets () 
    {
        if (packets.Count == 0)
        {
            return;
        }

        PacketPayload payload = new PacketPayload();
        payload.player = Session.Instance.PlayerId;
        payload.sessionKey = Session.Instance.SessionKey;
        foreach (Packet packet in packets)
        {
            payload.packets.Add(packet);
        }

        HTTPRequestManager.Instance.AddRequest(CreateRequest(payload));

        // The payload holds its own list, so clearing the queue leaves the sent packets available
        // to the response handler; packets added after this point wait for the next tick.
        packets.Clear ();
    }
}
