/*
 * Declares the state enums and the two interfaces through which callers ask the platform layer for
 * connection permission, show user notifications and read whether the screen is asleep. IHost
 * answers a permission request synchronously with a bool, while IHostUI starts the request and
 * reports the outcome later through PermissionGrantedEvent.
 */
using System;

using Proxy.Mono.Host.PhServer;

namespace MacHost
{
  public enum HostState
  {
    NotRunning,
    Running,
    ConnectedToGateway,
    Error
  }

  public enum HostSharingState
  {
    NotSharing,
    Sharing
  }

  public enum ConfigErrorType
  {
    NoError,
    CertError,
    RegularError
  }

  public interface IHost
  {
    bool RequiresPermissionToConnect(string Application);
    bool PermissionToConnectGranted(string Application, IHostApplication AppInstance, string Gateway);
    void UserNotification(string Title, string Text);

    bool ScreenIsAsleep { get; }
  }

  public interface IHostUI
  {
    void PermissionToConnectGrantedAsync(string Application, IHostApplication AppInstance, string Gateway);
    event EventHandler<PermissionGrantedEventArgs> PermissionGrantedEvent;
    void UserNotification(string Title, string Text);

    bool ScreenIsAsleep { get; }
  }
}
