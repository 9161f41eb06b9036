// Scene "minibus": a straight road with two boarding bays on it, a curb on the right of each where the passengers
// wait, and the minibus (the car helper's vehicle with a longer, taller body and two rear doors on hinges) at the start.
// The route challenge, its HUD with a Retry button, the boarding sample with placeholder passengers and blank clips,
// and the banner. The rear doors and the boarding sample wait for the detachable part.
using System;
using QualeVo.DrivingSandbox.MinibusRoute;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class MinibusScene
    {
        /// <summary>Bay centres along the road (z) with their names and riders.</summary>
        public static readonly (string name, float z, int passengers)[] Stops = { ("Market Square", 25f, 3), ("Harbour", 70f, 2) };

        public static void Build()
        {
            Host.Build.Ground(new Vector3(400f, 1f, 400f));
            var stops = new MinibusRouteStop[Stops.Length];
            for (int i = 0; i < Stops.Length; i++)
            {
                var s = Stops[i];
                MinibusRouteStop stop = Host.Build.Object("Stop " + (i + 1), null, new Vector3(0f, 0f, s.z)).AddComponent<MinibusRouteStop>();
                Host.Build.Set(stop, "stopName", s.name);
                Host.Build.Set(stop, "passengers", s.passengers);
                Host.Build.Model(PrimitiveType.Cube, "Bay Paint", stop.transform, new Vector3(0f, 0.005f, 0f), Quaternion.identity, new Vector3(4.2f, 0.01f, 11f));
                // The curb the passengers wait on: its top at 0.215 m, from 3.4 to 5.8 m right of the bay centre.
                Host.Build.Box("Curb " + (i + 1), new Vector3(4.6f, 0.1075f, s.z), new Vector3(2.4f, 0.215f, 14f));
                stops[i] = stop;
            }

            RCCP_CarController bus = Minibus(new Vector3(0f, 0.5f, 0f));
            RCCP_SceneManager.Instance.RegisterPlayer(bus);

            GameObject route = Host.Build.Object("Minibus Route");
            route.SetActive(false);
            var challenge = route.AddComponent<MinibusRouteChallenge>();
            Host.Build.Set(challenge, "vehicle", bus);
            Host.Build.Set(challenge, "stops", stops);

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text status = Host.Build.Text("Status", canvas, string.Empty, new Vector2(0f, 440f), new Vector2(1200f, 100f), 30);
            Button retry = Host.Build.Button("Retry", canvas, "RETRY", new Vector2(820f, 470f), new Vector2(200f, 70f));
            var hud = route.AddComponent<MinibusRouteHUD>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "status", status);
            Host.Build.Set(hud, "retryButton", retry);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            route.SetActive(true);

            Host.Build.EventSystem();
            Host.Build.MainCamera(new Vector3(0f, 5f, -12f), Quaternion.Euler(15f, 0f, 0f));
            Host.Build.Sun();
            Host.Build.Object("RCCP_InputManager").AddComponent<RCCP_InputManager>();
        }

        /// <summary>
        /// The car helper's vehicle with a minibus body (2 x 1.7 x 5 m).
        /// </summary>
        static RCCP_CarController Minibus(Vector3 position)
        {
            RCCP_CarController bus = Host.Build.Car("Minibus", position, Quaternion.identity);
            var shell = bus.GetComponent<BoxCollider>();
            shell.center = new Vector3(0f, 1.15f, 0f);
            shell.size = new Vector3(2f, 1.7f, 5f);
            Transform body = bus.transform.Find("Body");
            body.localPosition = shell.center;
            body.localScale = shell.size;
            bus.Rigid.mass = 2600f;
            return bus;
        }
    }
}
