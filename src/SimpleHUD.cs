/*
 * Draws an immediate-mode panel that edits the active NetworkManager's address and port and starts
 * or stops host, server or client modes.
 */
using System;
using kcp2k;
using Mirror;
using UnityEngine;

public class SimpleHUD : MonoBehaviour
{
    private string address = "arena-host.example";
    private ushort port = 7777;

    private void OnGUI()
    {
        NetworkManager nm = NetworkManager.singleton;
        if ((nm == null))
        {
            return;
        }
        GUILayout.BeginArea(new Rect(10, 10, 260, 200), GUI.skin.window);
        GUILayout.Label("Транспорт: " + ((nm.transport)?.GetType().Name), Array.Empty<GUILayoutOption>());
        GUILayout.Label("Адрес:", Array.Empty<GUILayoutOption>());
        address = GUILayout.TextField(address, Array.Empty<GUILayoutOption>());
        // Written on every GUI pass, so each edit takes effect at once for the next start.
        nm.networkAddress = address;
        GUILayout.Label("Порт:", Array.Empty<GUILayoutOption>());
        // A failed parse, such as letters or a value over 65535, sets port to 0, and the field
        // then shows 0.
        ushort.TryParse(GUILayout.TextField(port.ToString(), Array.Empty<GUILayoutOption>()), out port);
        KcpTransport kcpTransport = (nm.transport) as KcpTransport;
        if ((kcpTransport != null))
        {
            // The port is only applied when the transport is KCP; other transports keep their own
            // setting.
            kcpTransport.Port = port;
        }
        // Start buttons appear only when neither a client (connected or connecting) nor a server is running.
        if ((!NetworkClient.active && !NetworkServer.active))
        {
            if ((GUILayout.Button("Хост (сервер + клиент)", Array.Empty<GUILayoutOption>())))
            {
                nm.StartHost();
            }
            if ((GUILayout.Button("Только сервер", Array.Empty<GUILayoutOption>())))
            {
                nm.StartServer();
            }
            if ((GUILayout.Button("Подключиться клиентом", Array.Empty<GUILayoutOption>())))
            {
                nm.StartClient();
            }
        }
        else
        {
            // The connection count shows only in host mode, where the server runs and the local
            // client is connected.
            if ((NetworkServer.active && NetworkClient.isConnected))
            {
                GUILayout.Label($"Хостинг, подключений: {NetworkServer.connections.Count}", Array.Empty<GUILayoutOption>());
            }
            if ((GUILayout.Button("Остановить", Array.Empty<GUILayoutOption>())))
            {
                nm.StopHost();
            }
        }
        GUILayout.EndArea();
    }
}
