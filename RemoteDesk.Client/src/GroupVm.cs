using System.Collections.ObjectModel;

namespace RemoteDesk.Client;

/// <summary>A group in the address-book tree. Id is null for a group that is not stored (it cannot be renamed or deleted).</summary>
public sealed class GroupVm
{
    public GroupVm(string name, string? id) { Name = name; Id = id; }

    public string Name { get; }
    public string? Id { get; }
    public ObservableCollection<ContactVm> Contacts { get; } = new();
    public ObservableCollection<GroupVm> SubGroups { get; } = new();
}
