namespace Welnodex.V16.Core.Interfaces.Common
{
  using Welnodex.V16.Core.Interfaces.Devices;
  using Welnodex.V16.Core.Interfaces.Utils.Connection;
  using Welnodex.V16.Core.Interfaces.Utils.Connection.Events;
  using System;
  using System.Threading.Tasks;

  /// <summary>
  /// Represents the connection to the cloud (IoT): user account, things (LAN gateways), their
  /// settings and programs
  /// </summary>
  public interface IAwsConnection
  {
    /// <summary>
    /// A thing was added
    /// </summary>
    event EventHandler<AddSuccessfulEventArgs> AddSuccessful;

    /// <summary>
    /// A thing is offline
    /// </summary>
    event EventHandler<DeviceOfflineEventArgs> DeviceOffline;

    /// <summary>
    /// A program was received
    /// </summary>
    event EventHandler<TimerProgramReceivedEventArgs> ProgramReceived;

    /// <summary>
    /// Loads the cloud settings; must be called first
    /// </summary>
    void Initialize();

    /// <summary>
    /// True, if the internet can be reached
    /// </summary>
    bool CheckInternetConnection();

    /// <summary>
    /// Checks user name and password
    /// </summary>
    Task<ConnectionResult> AuthenticateLogin(string username, string password);

    /// <summary>
    /// Looks for the things of the user
    /// </summary>
    Task<ConnectionResult> ScanAwsForThings();

    /// <summary>
    /// Adds a thing by its id
    /// </summary>
    Task<ConnectionResult> TryAddThingByGuid(Guid guid);

    /// <summary>
    /// Removes a thing by its id
    /// </summary>
    Task<ConnectionResult> TryRemoveThingByGuid(Guid guid);

    /// <summary>
    /// Adds a thing as LAN gateway
    /// </summary>
    Task<ConnectionResult> AddThingAsLanGateway(Guid thingId);

    /// <summary>
    /// Receives the settings of a thing
    /// </summary>
    Task<ConnectionResult> ReceiveSettings(Guid guid);

    /// <summary>
    /// Sends the settings of a LAN gateway
    /// </summary>
    Task<ConnectionResult> SendSettings(ILanGateway lanGateway);

    /// <summary>
    /// Receives the program of a system of a thing
    /// </summary>
    Task<ConnectionResult> ReceiveProgram(string thingName, int sysId);

    /// <summary>
    /// Sends a program to a system of a thing
    /// </summary>
    Task<ConnectionResult> SendProgram(string thingName, int sysId, ITimerProgram program);
  }
}
