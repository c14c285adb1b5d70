// Stand-in for the game's console and chat (Terminal, Chat), its routed calls between peers
// (ZRoutedRpc) and its byte packages (ZPackage): a typed line "/tp list" runs the command "tp"
// with its words; what the console prints is kept and raised for a host to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke() ?? new List<string>();
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    /// <summary>Every line printed by any console or chat, for whoever hosts the game.</summary>
    public static event Action<string> OnLine;

    public TMP_InputField m_input;
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake()
    {
        var input = new GameObject("Input");
        input.transform.SetParent(transform);
        m_input = input.AddComponent<TMP_InputField>();
        InitTerminal();
    }

    /// <summary>Registers the game's own commands, once for the session.</summary>
    protected void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        OnLine?.Invoke(text);
    }

    /// <summary>Runs a typed command line such as "tp list"; false when no command has that name.</summary>
    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + text);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    public bool HasFocus() => m_input != null && m_input.isFocused;
}

/// <summary>The chat: a line starting with "/" runs a command, any other is said to everyone.</summary>
public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    /// <summary>Sends what is typed in the chat field, as pressing Enter does.</summary>
    public void InputText()
    {
        string text = m_input.text;
        m_input.SetTextWithoutNotify("");
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else SendText(text);
    }

    /// <summary>Says a line to every peer.</summary>
    public void SendText(string text)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", name, text);
    }

    private void Start() => ZRoutedRpc.instance?.Register<string, string>("ChatMessage", (sender, name, text) => AddString(name + ": " + text));
}

/// <summary>Calls between peers by name: one for the local peer runs at once, one for another is recorded in ZNet.Sent.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    /// <summary>Calls the host.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance.GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self) ZNet.Sent.Add(new ZNet.SentCall { Target = targetPeerID, Object = targetZDO, Method = methodName, Args = parameters });
        if (targetPeerID == self || targetPeerID == Everybody) Deliver(self, targetZDO, methodName, parameters);
    }

    /// <summary>Runs a call as if it came from the peer sender.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters) => Deliver(sender, ZDOID.None, methodName, parameters);

    private void Deliver(long sender, ZDOID targetZDO, string methodName, object[] parameters)
    {
        object[] args = new object[] { sender }.Concat(parameters).ToArray();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName, out Delegate f)) f.DynamicInvoke(args);
            return;
        }
        ZNetView view = UnityEngine.Object.FindObjectsOfType<ZNetView>().FirstOrDefault(v => v.IsValid() && v.GetZDO().m_uid == targetZDO);
        view?.Deliver(sender, methodName, parameters);
    }
}

/// <summary>Values written one after another into bytes and read back in the same order.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }
    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }
    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;

    /// <summary>Writes another package's bytes, compressed.</summary>
    public void WriteCompressed(ZPackage pkg)
    {
        var packed = new MemoryStream();
        using (var gz = new GZipStream(packed, System.IO.Compression.CompressionLevel.Fastest, true)) gz.Write(pkg.GetArray(), 0, pkg.Size());
        Write(packed.ToArray());
    }

    public ZPackage ReadCompressedPackage()
    {
        var unpacked = new MemoryStream();
        using (var gz = new GZipStream(new MemoryStream(ReadByteArray()), CompressionMode.Decompress)) gz.CopyTo(unpacked);
        return new ZPackage(unpacked.ToArray());
    }
}
