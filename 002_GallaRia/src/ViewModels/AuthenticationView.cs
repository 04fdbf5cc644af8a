/*
 * Lists the screens the authentication view can show.
 */
using GallaRia.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GallaRia.ViewModels;

public enum AuthenticationView {
    Closed,
    Login,
    Register,
    ForgotPassword,
    ManualLicense
}
