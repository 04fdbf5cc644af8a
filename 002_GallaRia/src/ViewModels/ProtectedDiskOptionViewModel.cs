using System.ComponentModel;
using GallaRia.Models;

namespace GallaRia.ViewModels;

/// <summary>Disco listado no modal de proteção: o usuário marca os discos que só podem servir de origem.</summary>
public sealed class ProtectedDiskOptionViewModel(DiskInfo disk, bool isUserProtected, Action<ProtectedDiskOptionViewModel, bool>? onProtectionChanged) : INotifyPropertyChanged
{
    private bool _isUserProtected = isUserProtected && !disk.IsProtectedSystemDisk;

    public event PropertyChangedEventHandler? PropertyChanged;

    public DiskInfo Disk { get; } = disk;
    public string DisplayName => $"Disco {Disk.Number} · {Disk.Model}";
    public string Detail => string.Join(" · ", new[] { Disk.SizeLabel, Disk.BusType, Disk.RoleLabel }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>Discos do sistema e do aplicativo já são sempre protegidos e não podem ser liberados.</summary>
    public bool CanChangeProtection => !Disk.IsProtectedSystemDisk;

    public bool IsProtected => !CanChangeProtection || IsUserProtected;

    public string ProtectionLabel => !CanChangeProtection
        ? "Sempre protegido pelo sistema"
        : IsUserProtected ? "Somente origem" : "Pode ser destino";

    public bool IsUserProtected
    {
        get => _isUserProtected;
        set
        {
            if (!CanChangeProtection || _isUserProtected == value)
            {
                return;
            }

            _isUserProtected = value;
            foreach (var name in new[] { nameof(IsUserProtected), nameof(IsProtected), nameof(ProtectionLabel) })
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            onProtectionChanged?.Invoke(this, value);
        }
    }
}
