/*
 * STAND-IN for the node network: what NodeNet knows. It reads world.json (the nodes it serves, the
 * node passwords, the portal accounts, the links in place at start) and keeps what happens while
 * it runs: the directory's registrations, the sign-in words it has issued (and which service
 * issued each), the portal sessions and the links between nodes. Every node's link list is
 * worked out from those links. Changed fires after every change to them, outside the lock.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace NodeNet;

public sealed class World
{
    /// <summary>A node NodeNet serves or knows from world.json. SignInWords: the one service
    /// ("app" or "portal") whose sign-in words the node knows; empty for both.</summary>
    public sealed record Node(string Number, Dictionary<string, string> IaxUsers, string AmiUser, string AmiSecret,
        bool AppCalls, bool NodeLinks, bool Parrot, int LinksFromRegisteredS, string Password, string SignInWords)
    {
        public bool Served => IaxUsers.Count > 0 || AppCalls || NodeLinks;
    }

    /// <summary>A directory entry: registered from Ip:Port, first from there at Since, last at At.</summary>
    public sealed record Reg(IPAddress Ip, int Port, DateTime Since, DateTime At);

    /// <summary>A link between two nodes; From made it. Mode T transceives, R monitors.</summary>
    public sealed record Link(string From, string To, char Mode, DateTime Since);

    private readonly object gate = new();
    private readonly Dictionary<string, Node> nodes = new();
    private readonly Dictionary<string, string> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Reg> regs = new();
    private readonly Dictionary<string, string> words = new();
    private readonly Dictionary<string, string> sessions = new();
    private readonly List<Link> links = new();

    public event Action? Changed;

    /// <summary>Served nodes enter the directory at <paramref name="iax"/>, up since an hour ago.</summary>
    public World(string path, IPEndPoint iax)
    {
        var now = DateTime.UtcNow;
        var doc = JsonNode.Parse(File.ReadAllText(path))!;
        foreach (var (name, pass) in doc["accounts"]!.AsObject()) accounts[name] = (string)pass!;
        foreach (var (num, j) in doc["nodes"]!.AsObject())
        {
            var n = new Node(num,
                j!["iaxUsers"]?.AsObject().ToDictionary(u => u.Key, u => (string)u.Value!) ?? new(),
                (string?)j["ami"]?["user"] ?? "", (string?)j["ami"]?["secret"] ?? "",
                (bool?)j["appCalls"] ?? false, (bool?)j["nodeLinks"] ?? false, (bool?)j["parrot"] ?? false,
                (int?)j["linksFromRegisteredS"] ?? 0, (string?)j["password"] ?? "", (string?)j["signInWords"] ?? "");
            nodes[num] = n;
            if (n.Served) regs[num] = new Reg(iax.Address, iax.Port, now.AddHours(-1), now);
            if ((string?)j["registeredFrom"] is { } from)
            {
                var ep = IPEndPoint.Parse(from);
                var at = now.AddSeconds(-((int?)j["registeredAgoS"] ?? 0));
                regs[num] = new Reg(ep.Address, ep.Port, at, at);
            }
            foreach (var to in j["links"]?.AsArray() ?? []) links.Add(new Link(num, (string)to!, 'T', now.AddHours(-1)));
        }
    }

    public Node? Served(string number) => nodes.TryGetValue(number, out var n) && n.Served ? n : null;

    public Reg? Registration(string number) { lock (gate) return regs.GetValueOrDefault(number); }

    /// <summary>Checks the node password; a success puts the node in the directory at once.</summary>
    public bool Register(string number, string password, IPAddress ip, int port)
    {
        if (!nodes.TryGetValue(number, out var n) || n.Password.Length == 0 || n.Password != password) return false;
        var now = DateTime.UtcNow;
        lock (gate)
        {
            var old = regs.GetValueOrDefault(number);
            var since = old != null && old.Ip.Equals(ip) && old.Port == port ? old.Since : now;
            regs[number] = new Reg(ip, port, since, now);
        }
        return true;
    }

    /// <summary>The account's own spelling when the password is right, else null.</summary>
    public string? Account(string user, string password)
        => accounts.FirstOrDefault(a => a.Key.Equals(user, StringComparison.OrdinalIgnoreCase) && a.Value == password).Key;

    public static string Fresh() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12));

    /// <summary>Remembers a sign-in word a node will be shown as a caller ID, and the service
    /// ("app" or "portal") that issued it.</summary>
    public void Issue(string word, string by) { lock (gate) words[word] = by; }

    /// <summary>The service that issued the word, or null for a word never issued.</summary>
    public string? Issuer(string word) { lock (gate) return words.GetValueOrDefault(word); }

    public string NewSession(string account) { var id = Fresh(); lock (gate) sessions[id] = account; return id; }

    public string? SessionAccount(string id) { lock (gate) return sessions.GetValueOrDefault(id); }

    /// <summary>The nodes an AMI login manages.</summary>
    public List<string> Managed(string user, string secret)
        => nodes.Values.Where(n => n.AmiUser.Length > 0 && n.AmiUser == user && n.AmiSecret == secret).Select(n => n.Number).ToList();

    /// <summary>Links or relinks From to To; false when they were already linked that way.</summary>
    public bool AddLink(string from, string to, char mode)
    {
        lock (gate)
        {
            if (links.Any(l => l.From == from && l.To == to && l.Mode == mode)) return false;
            links.RemoveAll(l => Joins(l, from, to));
            links.Add(new Link(from, to, mode, DateTime.UtcNow));
        }
        Changed?.Invoke();
        return true;
    }

    public bool RemoveLink(string a, string b)
    {
        bool removed;
        lock (gate) removed = links.RemoveAll(l => Joins(l, a, b)) > 0;
        if (removed) Changed?.Invoke();
        return removed;
    }

    private static bool Joins(Link l, string a, string b) => (l.From == a && l.To == b) || (l.From == b && l.To == a);

    /// <summary>The links that touch a node.</summary>
    public List<Link> LinksOf(string node) { lock (gate) return links.Where(l => l.From == node || l.To == node).ToList(); }

    /// <summary>
    /// The node's link list as it sends it: every node reachable through its links, nearest first,
    /// each with its link's mode letter, leaving out <paramref name="except"/> and what lies
    /// behind it. "T2001,T2100,...".
    /// </summary>
    public string LinkList(string node, string? except)
    {
        lock (gate)
        {
            var seen = new HashSet<string> { node };
            if (except != null) seen.Add(except);
            var queue = new Queue<string>([node]);
            var list = new List<string>();
            while (queue.Count > 0)
            {
                var at = queue.Dequeue();
                foreach (var l in links.Where(l => l.From == at || l.To == at))
                {
                    var other = l.From == at ? l.To : l.From;
                    if (!seen.Add(other)) continue;
                    list.Add(l.Mode + other);
                    queue.Enqueue(other);
                }
            }
            return string.Join(",", list);
        }
    }
}
