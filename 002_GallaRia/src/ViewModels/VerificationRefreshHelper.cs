namespace GallaRia.ViewModels;

/// <summary>Decide se uma notificação entregue deve reler a conta do servidor.</summary>
internal static class VerificationRefreshHelper
{
    /// <summary>Só uma notificação bem-sucedida que traz um resultado do servidor muda a conta, e só há o que reler com uma sessão aberta.</summary>
    internal static bool ShouldRefreshAccountAfterDispatch(bool hasSession, bool isError, object? result) =>
        hasSession && !isError && result is not null;
}
