/*
 * Tests car damage in the track and inspection scenes. A wall hit must push the front of the body
 * mesh inwards, lower the front zone's health, tint the sporty damage HUD, weaken the hood and cut
 * engine torque, and the Spawner's Repair must undo all of it. A hood driven by direct collision
 * calls must go from fixed, to loose on a limited hinge, to broken off the car, and Repair must
 * put it back. In the inspection scene a door hinge must open and relatch, and a view index that
 * is out of range must warn. Find resolves parts by object name, preferring those under the player
 * car.
 */
using System;
using System.IO;
using QualeVo.DrivingSandbox.VehicleInspection;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    public class DamageTests
    {
        static string DataPath() => Path.Combine(Path.GetTempPath(), "qualevo-tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Returns the first match in instance-ID order. When a player car exists, only parts under
        /// its transform count. When there is none, Unity's bool conversion makes the player test
        /// false and any name match is accepted. Throws when nothing matches.
        /// </summary>
        static T Find<T>(string name) where T : Component
        {
            // On the player car when there is one: the track also holds a parked car.
            RCCP_CarController player = RCCP_SceneManager.Instance.activePlayerVehicle;
            foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID))
                if (c.name == name && (!player || c.transform.IsChildOf(player.transform))) return c;
            throw new InvalidOperationException("no " + typeof(T).Name + " on " + name);
        }

        [Fact]
        public void WallHitDentsTheFrontInwardsAndLowersItsHealthAndRepairRestoresThem()
        {
            using var session = new Session("track", DataPath());
            // The car runs 49 m into the wall at about 70 km/h, 4.6 s after the throttle opens.
            session.Run("call Spawner Spawn wall", "wait 1", "hold W", "wait 6", "release W", "wait 1");
            var car = RCCP_SceneManager.Instance.activePlayerVehicle;
            Mesh body = car.transform.Find("Body").GetComponent<MeshFilter>().sharedMesh;
            // The check relies on the body mesh having the same vertex order as a fresh
            // GridBox(12), so index i names the same vertex in the built, undamaged array and in
            // the current one.
            Vector3[] built = Build.GridBox(12).vertices, now = body.vertices;

            // Front face vertices (local z = 0.5 of the 4.4 m body) near the middle are pushed back; the rear face is
            // untouched.
            int dented = 0;
            for (int i = 0; i < built.Length; i++)
            {
                // A vertex counts as dented when it began on the front face, has moved back by
                // more than 0.05 local units, and has moved less than 0.01 sideways. That means it
                // was pushed straight in, not sheared.
                if (built[i].z > 0.49f && now[i].z < built[i].z - 0.05f && Mathf.Abs(now[i].x - built[i].x) < 0.01f)
                    dented++;
                // Rear-face vertices must be bit-for-bit unchanged.
                if (built[i].z < -0.49f)
                    Assert.Equal(built[i], now[i]);
            }
            Assert.True(dented > 5, dented + " dented");
            Assert.InRange(car.Damage.GetZoneHealth(RCCP_DamageZone.Front), 0.3f, 0.8f);
            Assert.Equal(1f, car.Damage.GetZoneHealth(RCCP_DamageZone.Rear));
            // The sporty damage HUD shows it: the front glow grows more opaque with the damage, the rear stays plain.
            Transform hud = GameObject.Find("RCCP Canvas/Sporty Damage/Damage HUD").transform;
            // Lerp gives 0.85 − 0.7 × health. A front health of 0.5 gives an alpha of 0.5, and
            // full health gives 0.15. The alpha is compared to three decimals.
            Assert.Equal(Mathf.Lerp(0.85f, 0.15f, car.Damage.GetZoneHealth(RCCP_DamageZone.Front)), hud.Find("Front").GetComponent<UnityEngine.UI.Image>().color.a, 3);
            Assert.Equal(Color.white, hud.Find("Rear").GetComponent<UnityEngine.UI.Image>().color);
            Assert.True(Find<RCCP_DetachablePart>("Hood").strength < 100f);
            // The crushed engine end costs power.
            Assert.True(car.Engine.damageTorqueMultiplier < 0.9f, car.Engine.damageTorqueMultiplier.ToString());

            // After Repair the mesh must match the built vertices exactly, and every figure
            // damaged above must be back at its undamaged value.
            session.Run("call Spawner Repair", "wait 0.1");
            Assert.Equal(built, body.vertices);
            Assert.Equal(0f, car.Damage.GetOverallDamageRatio());
            Assert.Equal(100f, Find<RCCP_DetachablePart>("Hood").strength);
            Assert.Equal(1f, car.Engine.damageTorqueMultiplier);
        }

        [Fact]
        public void HoodLoosensThenBreaksOffPastItsStrengthAndRepairPutsItBack()
        {
            using var session = new Session("track", DataPath());
            session.Run("wait 1");
            var car = RCCP_SceneManager.Instance.activePlayerVehicle;
            RCCP_DetachablePart hood = Find<RCCP_DetachablePart>("Hood");
            var joint = hood.GetComponent<ConfigurableJoint>();
            RCCP_DetachablePart detached = null;
            // The handler filters by car, so parts detaching from the parked car leave detached
            // null.
            Action<RCCP_CarController, RCCP_DetachablePart> onDetached = (c, p) => { if (c == car) detached = p; };
            RCCP_Events.OnRCCPPartDetached += onDetached;
            // The handler is removed in finally so that a failing assertion does not leave it
            // subscribed for later tests.
            try
            {
                // 4 strength per 1000 N s: 10000 N s takes 40 of 100, above the loose point of 35.
                session.Run("call Car/Hood OnCollision 10000");
                // 100 − 40 = 60, still above the loose point of 35, so the hinge stays locked.
                Assert.Equal(60f, hood.strength, 3);
                Assert.False(hood.Loose);
                Assert.Equal(ConfigurableJointMotion.Locked, joint.angularXMotion);

                // Below the loose point the hinge gets its authored limited swing back, still on the car.
                session.Run("call Car/Hood OnCollision 10000", "wait 0.5");
                Assert.True(hood.Loose && !hood.Broken);
                Assert.Equal(ConfigurableJointMotion.Limited, joint.angularXMotion);
                Assert.Equal(car.transform, hood.transform.parent);

                // At zero strength it breaks off, leaves the car and falls.
                session.Run("call Car/Hood OnCollision 10000", "wait 1");
                Assert.True(hood.Broken);
                Assert.Same(hood, detached);
                Assert.Null(hood.transform.parent);
                Assert.Null(joint.connectedBody);
                Assert.True(hood.transform.position.y < 0.5f, hood.transform.position.ToString());
            }
            finally
            {
                RCCP_Events.OnRCCPPartDetached -= onDetached;
            }

            session.Run("call Spawner Repair", "wait 1");
            Assert.False(hood.Broken || hood.Loose);
            Assert.Equal(100f, hood.strength);
            Assert.Equal(car.transform, hood.transform.parent);
            Assert.Equal(ConfigurableJointMotion.Locked, joint.angularXMotion);
            // The hood must be back within 5 cm of its mounting point, whose height is measured
            // from the car's pivot.
            Assert.True((hood.transform.localPosition - new Vector3(0f, 1.33f - Build.Pivot, 1.55f)).magnitude < 0.05f, hood.transform.localPosition.ToString());
        }

        [Fact]
        public void InspectionHingeOpensTheDoorOnItsJointAndRelatchesWhenClosed()
        {
            using var session = new Session("inspection", DataPath());
            session.Run("wait 0.5");
            VehicleInspectionHinge hinge = Find<VehicleInspectionHinge>("Door FL");
            var joint = hinge.GetComponent<ConfigurableJoint>();
            // The closed x position is recorded before any click so that the outward swing can be
            // measured against it.
            float closedX = hinge.transform.localPosition.x;

            session.Run("click \"Toggle Door FL\"", "wait 2");
            Assert.True(hinge.IsOpenRequested);
            Assert.Equal(ConfigurableJointMotion.Limited, joint.angularXMotion);
            // The drive holds 0.8 of the 70 degree limit; the left door swings out to the left.
            Assert.InRange(hinge.CurrentAngle, 54f, 58f);
            Assert.True(hinge.transform.localPosition.x < closedX - 0.3f, hinge.transform.localPosition.ToString());

            session.Run("click \"Toggle Door FL\"", "wait 2");
            Assert.False(hinge.IsOpenRequested);
            Assert.True(hinge.CurrentAngle < 0.5f, hinge.CurrentAngle.ToString());
            Assert.Equal(ConfigurableJointMotion.Locked, joint.angularXMotion);
        }

        [Fact]
        public void InspectionViewButtonsMoveTheCameraAndABadIndexWarns()
        {
            using var session = new Session("inspection", DataPath());
            session.Run("click \"Side View\"");
            // The view button sets the camera position exactly, so exact equality is used.
            Assert.Equal(new Vector3(-6.5f, 1.8f, 0.5f), Camera.main.transform.position);
            string output = session.Run("call \"Main Camera\" ShowView 3");
            // Index 3 has no Transform in Views, so the call warns, naming the component and its
            // object, and leaves the camera at the side view.
            Assert.Contains("warning: Vehicle Inspection Camera on 'Main Camera': Views has no Transform at element 3.", output);
            Assert.Equal(new Vector3(-6.5f, 1.8f, 0.5f), Camera.main.transform.position);
        }
    }
}
