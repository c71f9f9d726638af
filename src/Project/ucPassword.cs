/*
 * Builds, in code, a horizontal row containing a label, a password box and Login and Logout
 * buttons. The control only relays the buttons as events and keeps isLogin.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Gardavex.Project
{
    /// <summary>
    /// Password box with Login and Logout. Login hands the typed password to submit_event_func;
    /// the window checks it and sets isLogin.
    /// </summary>
    public class ucPassword : UserControl
    {
        public event Action<string> submit_event_func;
        public event Action logout_event_func;

        private readonly PasswordBox password_box = new PasswordBox { Width = 120, Margin = new Thickness(2) };
        private readonly Button login_button = new Button { Content = "Login", Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0) };
        private readonly Button logout_button = new Button { Content = "Logout", Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0) };

        public ucPassword()
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = "Password:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2) });
            panel.Children.Add(password_box);
            panel.Children.Add(login_button);
            panel.Children.Add(logout_button);
            Content = panel;

            login_button.Click += (sender, e) =>
            {
                // Raised before the box is cleared so that handlers receive the typed text. With
                // no subscriber, the text is discarded.
                if (submit_event_func != null) submit_event_func(password_box.Password);
                // The box is emptied after every Login click, whatever the handler decided.
                password_box.Clear();
            };
            logout_button.Click += (sender, e) =>
            {
                // Set before the event fires, so logout handlers already see the logged-out state.
                isLogin = false;
                if (logout_event_func != null) logout_event_func();
            };
        }

        /// <summary>
        /// Nothing in this control sets it to true. Only the Logout button changes it here.
        /// </summary>
        public bool isLogin { get; set; }
    }
}
