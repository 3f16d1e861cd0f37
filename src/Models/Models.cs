/*
 * Defines the data the application stores: a Store root holding settings, clients with their PCs,
 * and connection logs, serialized with System.Text.Json. Properties marked JsonIgnore are derived
 * for display and are not written out.
 */
using System.Text.Json.Serialization;
namespace Welvatro.Models;

public class Store
{
    public int Version { get; set; } = 1;
    public AppSettings Settings { get; set; } = new();
    public List<Client> Clients { get; set; } = new();
    public List<ConnectionLog> Logs { get; set; } = new();
}

public class AppSettings
{
    public string AnyDeskPath { get; set; } = "";
    public string RustDeskPath { get; set; } = "";
    public int AutoLockMinutes { get; set; } = 10;
}

public class Client
{
    /// <summary>
    /// A new object gets a fresh Guid. A deserialized object keeps the value read from the file,
    /// because the setter overwrites the initializer.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string City { get; set; } = "";
    public string Group { get; set; } = "";          // e.g. "Kandy", "Colombo-3"
    public string Phone { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<Pc> Pcs { get; set; } = new();

    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(ShopName) ? Name : $"{Name} - {ShopName}";

    [JsonIgnore]
    public string GroupOrDefault => string.IsNullOrWhiteSpace(Group) ? "Ungrouped" : Group.Trim();

    public bool Matches(string q)
    {
        // Hit captures q, so it sees the trimmed value assigned below. Null or empty fields never
        // match.
        bool Hit(string? s) => !string.IsNullOrEmpty(s) && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        // A blank query matches every client. Otherwise the search is a case-insensitive substring
        // match over the client's fields and each PC's label, id and notes, but not the PC
        // password.
        if (string.IsNullOrWhiteSpace(q)) return true;
        q = q.Trim();
        if (Hit(Name) || Hit(ShopName) || Hit(City) || Hit(Group) || Hit(Phone) || Hit(Notes)) return true;
        foreach (var p in Pcs)
            if (Hit(p.Label) || Hit(p.AnyDeskId) || Hit(p.Notes)) return true;
        return false;
    }
}

public class Pc
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "Main PC";
    public string AnyDeskId { get; set; } = "";
    public string Password { get; set; } = "";
    public string Notes { get; set; } = "";
    public RemoteTool Tool { get; set; }
    public DateTime? LastConnected { get; set; }
    public DateTime? PasswordUpdated { get; set; }

    [JsonIgnore]
    public string ToolName => Tool == RemoteTool.RustDesk ? "RustDesk" : "AnyDesk";

    [JsonIgnore]
    public string Display
    {
        get
        {
            var id = string.IsNullOrWhiteSpace(AnyDeskId) ? "no id" : AnyDeskId;
            var tool = Tool == RemoteTool.RustDesk ? "  RustDesk" : "";
            return $"{Label}  [{id}]{tool}";
        }
    }

    [JsonIgnore]
    public string PasswordAge
    {
        get
        {
            if (string.IsNullOrEmpty(Password)) return "not saved";
            if (!PasswordUpdated.HasValue) return "saved";
            // Counts whole days, truncated. A password updated 36 hours ago gives 1 day. Anything
            // under 24 hours, or a future timestamp, gives 0 or less and reads "saved today".
            var days = (int)(DateTime.Now - PasswordUpdated.Value).TotalDays;
            var when = PasswordUpdated.Value.ToString("dd MMM yyyy");
            return days <= 0 ? "saved today" : $"saved {when} ({days} days ago)";
        }
    }
}

public class ConnectionLog
{
    public DateTime At { get; set; }
    public string ClientName { get; set; } = "";
    public string PcLabel { get; set; } = "";
    public Guid PcId { get; set; }
}
