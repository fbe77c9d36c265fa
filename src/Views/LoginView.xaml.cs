/*
 * Signs the user in to the panel, either from the form or automatically from a saved session, and
 * raises LoginSucceeded with the session and branding once the panel accepts the credentials. The
 * session is saved before the event, so the next start signs in without showing the form.
 */
using System.Windows;
using System.Windows.Controls;
using CalmeLio.Models;
using CalmeLio.Services;

namespace CalmeLio.Views;

public class LoginSucceededEventArgs(Branding branding, Session session) : EventArgs
{
    public Branding Branding { get; } = branding;
    public Session Session { get; } = session;
}

public partial class LoginView : UserControl
{
    private readonly ApiClient _api;

    public event EventHandler<LoginSucceededEventArgs>? LoginSucceeded;

    public LoginView(ApiClient api)
    {
        _api = api;
        InitializeComponent();

        // Con una sesión guardada se entra directamente, sin enseñar el formulario; si falla, el
        // formulario aparece con los datos guardados y el error.
        Loaded += async (_, _) =>
        {
            // Without a saved session the form stays as shown.
            if (SessionStore.Load() is not { } saved) return;
            ServerInput.Text = saved.Server;
            UserInput.Text = saved.User;
            PasswordInput.Password = saved.Password;
            FormPanel.Visibility = Visibility.Collapsed;
            await SignInAsync();
        };
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e) => await SignInAsync();

    private async Task SignInAsync()
    {
        var server = ServerInput.Text.Trim();
        var user = UserInput.Text.Trim();
        var password = PasswordInput.Password;
        // The password isn't trimmed, so one made only of spaces still counts as filled.
        if (server.Length == 0 || user.Length == 0 || password.Length == 0)
        {
            ShowError("Rellena el servidor, el usuario y la contraseña.");
            return;
        }

        // On success the button stays disabled and the status keeps its connecting text; only
        // ShowError re-enables it.
        SignInButton.IsEnabled = false;
        StatusText.Text = "Conectando...";
        try
        {
            // Null here means the panel refused the credentials, as opposed to an exception when
            // there is no usable reply.
            if (await _api.LoginAsync(server, user, password) is not { } result)
            {
                ShowError("Usuario o contraseña incorrectos.");
                return;
            }
            SessionStore.Save(result.Session);
            LoginSucceeded?.Invoke(this, new LoginSucceededEventArgs(result.Branding, result.Session));
        }
        catch
        {
            // Network errors, timeouts and unreadable replies all end up here.
            ShowError("No se pudo conectar con el servidor.");
        }
    }

    private void ShowError(string message)
    {
        StatusText.Text = message;
        FormPanel.Visibility = Visibility.Visible;
        SignInButton.IsEnabled = true;
    }
}
