// Scene "minibus": a straight road with two boarding bays on it, a curb on the right of each where the passengers
// wait, and the minibus (the car helper's vehicle with a longer, taller body and two rear doors on hinges) at the start.
// The route challenge, its HUD with a Retry button, the boarding sample with placeholder passengers and blank clips,
// and the banner.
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

            RCCP_CarController bus = Minibus(new Vector3(0f, 0.5f + Host.Build.Pivot, 0f));
            RCCP_SceneManager.Instance.RegisterPlayer(bus);

            GameObject route = Host.Build.Object("Minibus Route");
            route.SetActive(false);
            var challenge = route.AddComponent<MinibusRouteChallenge>();
            Host.Build.Set(challenge, "vehicle", bus);
            Host.Build.Set(challenge, "stops", stops);
            var boarding = route.AddComponent<MinibusSampleBoarding>();
            Host.Build.Set(boarding, "challenge", challenge);
            Host.Build.Set(boarding, "leftDoor", bus.transform.Find("Door_Rear_L").GetComponent<ConfigurableJoint>());
            Host.Build.Set(boarding, "rightDoor", bus.transform.Find("Door_Rear_R").GetComponent<ConfigurableJoint>());
            Host.Build.Set(boarding, "styles", PassengerStyles());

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
        /// The car helper's vehicle as a minibus: a 2 x 1.7 x 5 m body and 2600 kg; no hood or trunk, but two rear doors
        /// that swing out on vertical hinges at their outer edges. Each door is a body of its own on a ConfigurableJoint
        /// to the bus (angular X the hinge, limited to 100 degrees outward), locked at start by its
        /// RCCP_DetachablePart, and held in its closed pose on the bus by a ParentConstraint while latched.
        /// </summary>
        static RCCP_CarController Minibus(Vector3 position)
        {
            return Host.Build.Car("Minibus", position, Quaternion.identity, root =>
            {
                var shell = root.GetComponent<BoxCollider>();
                shell.center = new Vector3(0f, 1.15f - Host.Build.Pivot, 0f);
                shell.size = new Vector3(2f, 1.7f, 5f);
                Transform body = root.transform.Find("Body");
                body.localPosition = shell.center;
                body.localScale = shell.size;
                Rigidbody chassis = root.GetComponent<Rigidbody>();
                chassis.mass = 2600f;
                UnityEngine.Object.DestroyImmediate(root.transform.Find("Hood").gameObject);
                UnityEngine.Object.DestroyImmediate(root.transform.Find("Trunk").gameObject);
                Door("Door_Rear_L", -1f, 100f);
                Door("Door_Rear_R", 1f, -100f);

                void Door(string name, float side, float limit)
                {
                    GameObject go = Host.Build.Object(name, root.transform, new Vector3(0.5f * side, 1.05f - Host.Build.Pivot, -2.53f));
                    Vector3 size = new Vector3(0.98f, 1.4f, 0.05f);
                    go.AddComponent<Rigidbody>().mass = 18f;
                    go.AddComponent<BoxCollider>().size = size;
                    Host.Build.Model(PrimitiveType.Cube, name + " Model", go.transform, Vector3.zero, Quaternion.identity, size);
                    ConfigurableJoint joint = go.AddComponent<ConfigurableJoint>();
                    joint.connectedBody = chassis;
                    joint.anchor = new Vector3(0.49f * side, 0f, 0f);
                    joint.axis = Vector3.up;
                    joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                    joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
                    joint.angularXMotion = ConfigurableJointMotion.Limited;
                    joint.lowAngularXLimit = new SoftJointLimit { limit = Mathf.Min(0f, limit) };
                    joint.highAngularXLimit = new SoftJointLimit { limit = Mathf.Max(0f, limit) };
                    go.AddComponent<RCCP_DetachablePart>();
                    ParentConstraint constraint = go.AddComponent<ParentConstraint>();
                    constraint.AddSource(new ConstraintSource { sourceTransform = root.transform, weight = 1f });
                    constraint.SetTranslationOffset(0, go.transform.localPosition);
                    constraint.constraintActive = true;
                }
            });
        }

        /// <summary>
        /// Two passenger styles: a capsule model as a prefab asset (outside the scene) and the idle, walk, step and
        /// seated clips as blank placeholders of their lengths. The styles' type is private to the boarding sample, so
        /// they are made the way the loader fills a serialized array.
        /// </summary>
        static Array PassengerStyles()
        {
            Type type = typeof(MinibusSampleBoarding).GetNestedType("PassengerStyle", System.Reflection.BindingFlags.NonPublic);
            Array styles = Array.CreateInstance(type, 2);
            for (int i = 0; i < styles.Length; i++)
            {
                GameObject model;
                Engine.prefabDepth++;
                try
                {
                    model = Host.Build.Object("Passenger " + (i + 1));
                    Host.Build.Model(PrimitiveType.Capsule, "Figure", model.transform, new Vector3(0f, 0.85f, 0f), Quaternion.identity, new Vector3(0.45f, 0.85f, 0.35f + 0.1f * i));
                }
                finally
                {
                    Engine.prefabDepth--;
                }
                object style = Activator.CreateInstance(type, true);
                Host.Build.Set(style, "model", model);
                Host.Build.Set(style, "idle", new AnimationClip("Idle", 2f, true));
                Host.Build.Set(style, "walk", new AnimationClip("Walk", 1f, true));
                Host.Build.Set(style, "step", new AnimationClip("Step", 0.8f));
                Host.Build.Set(style, "seated", new AnimationClip("Seated", 0.5f));
                Host.Build.Set(style, "scale", 1f);
                styles.SetValue(style, i);
            }
            return styles;
        }
    }
}
