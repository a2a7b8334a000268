/*
 * Starts the cloud sign-in when the login button is clicked, awaiting BeginCloudLogin.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Path = System.IO.Path;

public partial class Fennorio
{
    async void CloudLogin_Click(object s, RoutedEventArgs e) => await BeginCloudLogin();
}
