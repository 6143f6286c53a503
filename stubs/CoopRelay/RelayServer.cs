// Stand-in for the private co-op relay server that PrivateRelayTransport reaches (its fixed address, or
// ws://127.0.0.1:<port>/coop-relay with -ascentRelayLoopbackPort=<port>): rooms of one host and up to two
// guests on this machine's loopback only. Run: dotnet run --project stubs/CoopRelay -- <port>
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CoopRelay
{
    /// <summary>
    /// A client sends a text hello {"v":1,"protocol":69,"op":"create"|"join","room":code} and gets a text
    /// {"op":"ready"} or a close. Then binary packets [kind, id, payload]: 1 connect, 2 data, 3 disconnect,
    /// 4 voice. The host addresses a guest by its id; a guest always addresses the host, id 0. The relay
    /// rewrites the id to the sender's when it forwards, and tells the others when someone joins or leaves.
    /// </summary>
    public sealed class RelayServer : IDisposable
    {
        private const int Protocol = 69;
        private const int MaxGuests = 2;
        private const int MaxPacket = 262146;

        private sealed class Member
        {
            public WebSocket Socket;
            public byte Id;
            public Room Room;
            public readonly SemaphoreSlim SendGate = new SemaphoreSlim(1, 1);
        }

        private sealed class Room
        {
            public string Code;
            public Member Host;
            public readonly Dictionary<byte, Member> Guests = new Dictionary<byte, Member>();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();

        public RelayServer(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            _ = AcceptLoop();
        }

        public int Port { get; }

        public int RoomCount
        {
            get
            {
                lock (rooms)
                {
                    return rooms.Count;
                }
            }
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out int value) ? value : 7780;
            using (new RelayServer(port))
            {
                Console.WriteLine("Co-op relay listening on ws://127.0.0.1:" + port + "/coop-relay (close stdin to stop).");
                while (Console.In.ReadLine() != null)
                {
                }
            }
            return 0;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Serve(context);
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            if (!context.Request.IsWebSocketRequest || context.Request.Url.AbsolutePath != "/coop-relay")
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var member = new Member { Socket = socket };
            var buffer = new byte[MaxPacket];
            try
            {
                WebSocketReceiveResult hello = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                string refusal = hello.MessageType == WebSocketMessageType.Text && hello.EndOfMessage
                    ? Enter(member, Encoding.UTF8.GetString(buffer, 0, hello.Count)) : "BAD_HELLO";
                if (refusal != null)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, refusal, CancellationToken.None);
                    return;
                }
                await Send(member, Encoding.UTF8.GetBytes("{\"op\":\"ready\",\"id\":" + member.Id + "}"), WebSocketMessageType.Text);
                if (member.Id != 0)
                {
                    await Send(member.Room.Host, new byte[] { 1, member.Id });
                    await Send(member, new byte[] { 1, 0 });
                }
                while (true)
                {
                    int count = 0;
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                        count += result.Count;
                    }
                    while (!result.EndOfMessage && count < buffer.Length);
                    if (result.MessageType != WebSocketMessageType.Binary || !result.EndOfMessage || count < 2)
                    {
                        return;
                    }
                    await Forward(member, buffer, count);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                await Leave(member);
                socket.Dispose();
            }
        }

        /// <summary>Files the member in its room; returns why it is refused, or null.</summary>
        private string Enter(Member member, string hello)
        {
            string op, code;
            int protocol;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(hello))
                {
                    op = document.RootElement.GetProperty("op").GetString();
                    code = document.RootElement.GetProperty("room").GetString();
                    protocol = document.RootElement.GetProperty("protocol").GetInt32();
                }
            }
            catch (Exception)
            {
                return "BAD_HELLO";
            }
            if (protocol != Protocol)
            {
                return "PROTOCOL_MISMATCH";
            }
            lock (rooms)
            {
                rooms.TryGetValue(code ?? "", out Room room);
                if (op == "create")
                {
                    if (room != null)
                    {
                        return "ROOM_EXISTS";
                    }
                    member.Room = rooms[code] = new Room { Code = code, Host = member };
                    return null;
                }
                if (op != "join" || room == null)
                {
                    return "ROOM_NOT_FOUND";
                }
                if (room.Guests.Count >= MaxGuests)
                {
                    return "ROOM_FULL";
                }
                byte id = 1;
                while (room.Guests.ContainsKey(id))
                {
                    id++;
                }
                member.Id = id;
                member.Room = room;
                room.Guests[id] = member;
                return null;
            }
        }

        private async Task Forward(Member sender, byte[] packet, int count)
        {
            Room room = sender.Room;
            byte kind = packet[0];
            if (kind == 4)
            {
                var voice = new byte[count];
                Buffer.BlockCopy(packet, 0, voice, 0, count);
                voice[1] = sender.Id;
                foreach (Member other in Members(room))
                {
                    if (other != sender)
                    {
                        await Send(other, voice);
                    }
                }
                return;
            }
            Member target;
            lock (rooms)
            {
                target = sender.Id == 0 ? room.Guests.GetValueOrDefault(packet[1]) : room.Host;
            }
            if (target == null)
            {
                return;
            }
            if (kind == 2)
            {
                var data = new byte[count];
                Buffer.BlockCopy(packet, 0, data, 0, count);
                data[1] = sender.Id;
                await Send(target, data);
            }
            else if (kind == 3 && sender.Id == 0)
            {
                // The host drops a guest: the guest hears it, then its connection closes.
                await Send(target, new byte[] { 3, 0 });
                await Close(target);
            }
        }

        /// <summary>A guest leaving is announced to the host; the host leaving closes the room.</summary>
        private async Task Leave(Member member)
        {
            Room room = member.Room;
            if (room == null)
            {
                return;
            }
            List<Member> told = new List<Member>();
            lock (rooms)
            {
                if (member.Id == 0)
                {
                    rooms.Remove(room.Code);
                    told.AddRange(room.Guests.Values);
                    room.Guests.Clear();
                }
                else if (room.Guests.Remove(member.Id) && room.Host != null)
                {
                    told.Add(room.Host);
                }
            }
            foreach (Member other in told)
            {
                await Send(other, new byte[] { 3, member.Id });
                if (member.Id == 0)
                {
                    await Close(other);
                }
            }
        }

        private List<Member> Members(Room room)
        {
            lock (rooms)
            {
                var all = new List<Member>(room.Guests.Values);
                all.Add(room.Host);
                return all;
            }
        }

        private static async Task Send(Member member, byte[] data, WebSocketMessageType type = WebSocketMessageType.Binary)
        {
            await member.SendGate.WaitAsync();
            try
            {
                if (member.Socket.State == WebSocketState.Open)
                {
                    await member.Socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                member.SendGate.Release();
            }
        }

        private static async Task Close(Member member)
        {
            await member.SendGate.WaitAsync();
            try
            {
                if (member.Socket.State == WebSocketState.Open)
                {
                    await member.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "CLOSED", CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                member.SendGate.Release();
            }
        }
    }
}
