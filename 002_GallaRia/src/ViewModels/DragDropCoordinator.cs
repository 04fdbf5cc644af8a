/*
 * Lists drag-and-drop operations (copy or move) and file picker modes.
 */
using GallaRia.Models;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace GallaRia.ViewModels;

public enum DragDropOperation {
    Copy,
    Move
}

internal enum FilePickerMode {
    RestoreImage,
    Folder
}
