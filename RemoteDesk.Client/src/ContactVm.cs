using System.ComponentModel;

namespace RemoteDesk.Client;

/// <summary>A contact card in the group tree; RebuildGroups reuses one per ID so presence survives a rebuild.</summary>
public sealed class ContactVm : INotifyPropertyChanged
{
    private bool _isOnline;

    public ContactVm(string id, string name) { Id = id; Name = name; }

    public string Id { get; }
    public string Name { get; }

    /// <summary>Set by ApplyPresence; raises PropertyChanged so the card's online dot follows.</summary>
    public bool IsOnline
    {
        get => _isOnline;
        set { if (_isOnline == value) return; _isOnline = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOnline))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
