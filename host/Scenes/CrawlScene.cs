// Scene "crawl": a rock course along +z. Four gates (z = 10, 20, 30, 40; their local +z turned back toward the car,
// since a rock crawl gate counts a crossing from +z to -z) between boulders (boxes), low rocks on the path (mesh
// colliders) to crawl over, a tall boulder off the course to the left of gate 1 and, 17 to 23 m behind the start, a
// kicker slab under the left wheels' line that rises backwards (reversing onto it fast rolls the car); the rock crawl,
// its HUD and the task banner; the quarry service shutter at z = 52, which opens for the car once the course is
// finished. The player car waits at z = 0.
using QualeVo.DrivingSandbox.DemoSamples;
using QualeVo.DrivingSandbox.RockCrawl;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class CrawlScene
    {
        const float ShutterZ = 52f;

        public static void Build()
        {
            RCCP_CarController car = Host.Build.ChallengeBase(new Vector3(200f, 1f, 300f), new Vector3(0f, 0.3f + Host.Build.Pivot, 0f), Quaternion.identity);
            Transform spawn = Host.Build.Object("Crawl Spawn", null, new Vector3(0f, 0.3f + Host.Build.Pivot, 0f)).transform;

            var gates = new RockCrawlGate[4];
            for (int i = 0; i < gates.Length; i++)
            {
                float z = 10f * (i + 1);
                gates[i] = Host.Build.Object("Gate " + (i + 1), null, new Vector3(0f, 1f, z), Quaternion.Euler(0f, 180f, 0f)).AddComponent<RockCrawlGate>();
                Host.Build.Box("Boulder " + (i + 1) + "L", new Vector3(-3.2f, 0.6f, z), new Vector3(1.4f, 1.2f, 1.6f), Quaternion.Euler(0f, 20f * i, 0f));
                Host.Build.Box("Boulder " + (i + 1) + "R", new Vector3(3.2f, 0.6f, z), new Vector3(1.4f, 1.2f, 1.6f), Quaternion.Euler(0f, -15f * i, 0f));
                Rock("Low Rock " + (i + 1), new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0f, z + 4.5f), 1.2f, 0.16f);
            }
            Host.Build.Box("Tall Boulder", new Vector3(-8.5f, 1f, 9.5f), new Vector3(2f, 2f, 2f));
            Host.Build.Box("Kicker", new Vector3(-0.78f, 0f, -20f), new Vector3(1.4f, 1f, 6f), Quaternion.Euler(18f, 0f, 0f));

            var challenge = Host.Build.Object("Rock Crawl").AddComponent<RockCrawlChallenge>();
            Host.Build.Set(challenge, "vehicle", car);
            Host.Build.Set(challenge, "gates", gates);
            Host.Build.Set(challenge, "retrySpawn", spawn);

            Transform canvas = Host.Build.Canvas("HUD").transform;
            Text status = Host.Build.Text("Status", canvas, string.Empty, new Vector2(0f, 440f), new Vector2(1000f, 120f), 32);
            Button retry = Host.Build.Button("Retry", canvas, "Retry", new Vector2(760f, -440f), new Vector2(220f, 70f));
            var hud = canvas.gameObject.AddComponent<RockCrawlHUD>();
            Host.Build.Set(hud, "challenge", challenge);
            Host.Build.Set(hud, "resultNotification", MenuScene.Banner(canvas));
            Host.Build.Set(hud, "status", status);
            Host.Build.Set(hud, "retryButton", retry);

            Shutter(challenge);
        }

        /// <summary>A low rock: a flattened sphere mesh with a mesh collider.</summary>
        static void Rock(string name, Vector3 position, float size, float height)
        {
            GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            rock.name = name;
            Object.DestroyImmediate(rock.GetComponent<Collider>());
            rock.AddComponent<MeshCollider>().sharedMesh = rock.GetComponent<MeshFilter>().sharedMesh;
            rock.transform.position = position;
            rock.transform.localScale = new Vector3(size, 2f * height, size);
        }

        /// <summary>
        /// The quarry service entrance: a 5 m wide, 3.5 m high roll-up shutter facing the course, its model (curtain and
        /// lift rail), a placeholder opening clip that raises both over 1.5 s, the solid collider of the closed curtain,
        /// the motor audio source with its opening and closing sounds, and the amber warning light with its lens.
        /// </summary>
        static QuarryServiceShutter Shutter(RockCrawlChallenge challenge)
        {
            GameObject root = Host.Build.Object("Quarry Service Shutter", null, new Vector3(0f, 0f, ShutterZ));
            Host.Build.Box("Shutter Wall L", new Vector3(-4f, 2f, ShutterZ), new Vector3(3f, 4f, 0.6f));
            Host.Build.Box("Shutter Wall R", new Vector3(4f, 2f, ShutterZ), new Vector3(3f, 4f, 0.6f));
            GameObject model = Host.Build.Object("Shutter Model", root.transform);
            Host.Build.Model(PrimitiveType.Cube, "Curtain", model.transform, new Vector3(0f, 1.75f, 0f), Quaternion.identity, new Vector3(5f, 3.5f, 0.1f));
            Transform rail = Host.Build.Model(PrimitiveType.Cube, "Lift Rail", model.transform, new Vector3(0f, 0.05f, 0f), Quaternion.identity, new Vector3(5f, 0.1f, 0.15f)).transform;
            var clip = new AnimationClip { name = "Shutter Open" };
            clip.SetCurve("Curtain", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, 1.75f, 1.5f, 5.15f));
            clip.SetCurve("Lift Rail", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, 0.05f, 1.5f, 3.45f));

            BoxCollider solid = root.AddComponent<BoxCollider>();
            solid.center = new Vector3(0f, 1.75f, 0f);
            solid.size = new Vector3(5f, 3.5f, 0.3f);
            AudioSource motor = root.AddComponent<AudioSource>();
            Light lamp = Host.Build.Object("Warning Light", root.transform, new Vector3(2.8f, 3.8f, -0.3f)).AddComponent<Light>();
            lamp.color = new Color(1f, 0.6f, 0f);
            Renderer lens = Host.Build.Model(PrimitiveType.Sphere, "Lens", lamp.transform, Vector3.zero, Quaternion.identity, Vector3.one * 0.2f).GetComponent<Renderer>();

            var shutter = root.AddComponent<QuarryServiceShutter>();
            Host.Build.Set(shutter, "challenge", challenge);
            Host.Build.Set(shutter, "shutterModel", model);
            Host.Build.Set(shutter, "openingClip", clip);
            Host.Build.Set(shutter, "shutterCollider", solid);
            Host.Build.Set(shutter, "liftRail", rail);
            Host.Build.Set(shutter, "motorSound", motor);
            Host.Build.Set(shutter, "openingSound", AudioClip.Create("Shutter Opening", 66150, 1, 44100, false));
            Host.Build.Set(shutter, "closingSound", AudioClip.Create("Shutter Closing", 66150, 1, 44100, false));
            Host.Build.Set(shutter, "warningLamp", lamp);
            Host.Build.Set(shutter, "warningLens", lens);
            return shutter;
        }
    }
}
