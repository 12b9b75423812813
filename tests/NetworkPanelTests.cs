/*
 * Drives the network panel's immediate-mode GUI through UnityHost: text queued into field slots
 * and clicks queued by button label take effect on the next Step. The tests then read the
 * manager's address, the KCP transport's port and Mirror's static server and client flags, along
 * with the labels, buttons and fields the panel drew.
 */
using kcp2k;
using Mirror;
using UnityEngine;
using Xunit;

public class NetworkPanelTests
{
    [Fact]
    public void PanelFieldsReachTheTransportAndItsButtonsStartAndStopHosting()
    {
        ArenaScene scene = TestWorld.Fresh();
        KcpTransport transport = scene.Manager.GetComponent<KcpTransport>();
        // Field slot 0 feeds the manager's network address and slot 1 feeds the transport port.
        UnityHost.QueueText(0, "127.0.0.1");
        UnityHost.QueueText(1, "7790");
        UnityHost.Step();
        Assert.Equal("127.0.0.1", scene.Manager.networkAddress);
        Assert.Equal(7790, transport.Port);

        scene.Host();
        Assert.True(NetworkServer.active && NetworkClient.isConnected);
        Assert.NotNull(scene.LocalPlayer);
        // One connection here is the host's own local client.
        Assert.Contains("Хостинг, подключений: 1", UnityHost.Labels);

        UnityHost.QueueClick("Остановить");
        UnityHost.Step();
        Assert.False(NetworkServer.active || NetworkClient.isConnected);
        Assert.Contains("Хост (сервер + клиент)", UnityHost.Buttons);
    }

    [Fact]
    public void NonNumberPortPushesPortZeroUntilTheFieldIsFixed()
    {
        ArenaScene scene = TestWorld.Fresh();
        KcpTransport transport = scene.Manager.GetComponent<KcpTransport>();
        // A port that is not a number is pushed to the transport as 0, and the field is redrawn
        // showing 0.
        UnityHost.QueueText(1, "port");
        UnityHost.Step();
        Assert.Equal(0, transport.Port);
        Assert.Contains("0", UnityHost.Fields);
    }

    [Fact]
    public void ClientAloneStaysUnconnectedAndServerOnlyHasNoLocalPlayer()
    {
        ArenaScene scene = TestWorld.Fresh();
        UnityHost.QueueClick("Подключиться клиентом");
        // No server is running, so after two frames the client is still not connected.
        UnityHost.Frames(2);
        Assert.False(NetworkClient.isConnected);

        // Server-only mode runs with no local player and no host connection label, but still
        // offers the stop button.
        UnityHost.QueueClick("Только сервер");
        UnityHost.Frames(2);
        Assert.True(NetworkServer.active);
        Assert.Null(scene.LocalPlayer);
        Assert.DoesNotContain("Хостинг, подключений: 1", UnityHost.Labels);
        Assert.Contains("Остановить", UnityHost.Buttons);
    }
}
