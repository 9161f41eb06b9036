/*
 * Runs one destruction-derby round between a player car and AI rivals. Awake checks the setup,
 * registers every car as a Driver, with the player at index 0 and rivals after it in inspector
 * order, and builds a NavMesh from the arena floor box. ResetRound moves each car to the pose it
 * had at registration and starts a countdown. FixedUpdate then runs the round timer, retargets
 * rivals and records each car's velocity, while RCCP collision events turn impulses into integrity
 * loss and points. The round ends when the player is knocked out, no rival is left or time runs
 * out, and FinishRound ranks drivers and raises the finish events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.DestructionDerby
{
    /// <summary>
    /// Makes its event functions run before scripts that keep the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Destruction Derby/Derby Match")]
    public sealed class DerbyMatch : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField, Tooltip("Round and impact settings.")] private DerbySettings settings;

        [Header("Vehicles")]
        [SerializeField, Tooltip("The RCCP player vehicle. Register it with the scene manager.")] private RCCP_CarController player;
        [SerializeField, Tooltip("One Chase Target RCCP AI component per opponent vehicle.")] private RCCP_AI[] rivals = Array.Empty<RCCP_AI>();

        [Header("Arena")]
        [SerializeField, Tooltip("A flat arena floor. The match builds a NavMesh from this collider.")] private BoxCollider arenaFloor;

        [Header("Events")]
        [SerializeField, Tooltip("Invoked once when a round ends. Read Result for the player result.")] private UnityEvent onRoundFinished = new();

        /// <summary>
        /// Index 0 is the player because FindSetupProblem adds the player first and stops if that
        /// fails; PlayerPlace, PlayerIntegrity, Score and RivalsRemaining all rely on this.
        /// </summary>
        private readonly List<Driver> drivers = new();
        /// <summary>
        /// Maps each registered car's Rigidbody to its index in drivers, so a body can be
        /// registered only once and collision reports can be resolved to drivers.
        /// </summary>
        private readonly Dictionary<Rigidbody, int> bodyIndices = new();
        private NavMeshData navMesh;
        private NavMeshDataInstance navMeshInstance;
        /// <summary>
        /// Fixed time before which a pair of drivers cannot score again; only the cell [lower
        /// index, higher index] is used, so both cars' reports of one crash share a cooldown.
        /// </summary>
        private float[,] nextPairImpact;
        /// <summary>
        /// A value of 0 forces SelectTargets on the next running fixed step.
        /// </summary>
        private float nextTargetSelection;
        private bool initialized;
        /// <summary>
        /// The player's canControl value captured when the match becomes active, and restored by
        /// OnDisable.
        /// </summary>
        private bool playerHadControl;
        /// <summary>
        /// True while the finish events run; a ResetRound call from a handler only sets
        /// resetRequested, and FinishRound runs the reset after the handlers return.
        /// </summary>
        private bool notifyingFinish;
        private bool resetRequested;

        public DerbyState State { get; private set; }
        public DerbyResult Result { get; private set; }
        public RCCP_CarController Player => player;
        public RCCP_CarController Winner { get; private set; }
        /// <summary>
        /// Place stays 0 from ResetRound until FinishRound assigns 1-based places.
        /// </summary>
        public int PlayerPlace => drivers.Count > 0 ? drivers[0].Place : 0;
        public bool PlayerPlaceTied { get; private set; }
        public float SecondsRemaining { get; private set; }
        public float CountdownRemaining { get; private set; }
        public float PlayerIntegrity => drivers.Count > 0 ? drivers[0].Integrity : 0f;
        public int Score => drivers.Count > 0 ? drivers[0].Points : 0;

        public int RivalsRemaining
        {
            get
            {
                int remaining = 0;

                // Starts at 1 to skip the player; a rival counts as gone once its integrity hits 0
                // or its car is destroyed or disabled.
                for (int index = 1; index < drivers.Count; index++)
                {
                    if (drivers[index].Alive)
                        remaining++;
                }

                return remaining;
            }
        }

        public event Action<RCCP_CarController, int> PointsScored;
        public event Action<RCCP_CarController> DriverKnockedOut;
        public event Action RoundReset;
        public event Action<DerbyResult> RoundFinished;
        public UnityEvent OnRoundFinished => onRoundFinished;

        /// <summary>
        /// Only one match per session claims this; a second one disables itself in OnEnable.
        /// </summary>
        private static DerbyMatch active;

        /// <summary>
        /// Runs at the start of Play mode so a match left over from an earlier session does not
        /// block the new one when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetActiveMatch()
        {
            active = null;
        }

        /// <summary>
        /// On any failure ConfigurationError disables the component and initialized stays false, so
        /// ResetRound and FixedUpdate do nothing.
        /// </summary>
        private void Awake()
        {
            string problem = FindSetupProblem();

            if (problem != null)
            {
                ConfigurationError(problem);
                return;
            }

            if (!BuildNavigation())
            {
                ConfigurationError("Could not build a NavMesh for all starting positions. Check that Arena Floor covers every starting vehicle and that the project has a NavMesh agent type.");
                return;
            }

            // Sized only after FindSetupProblem has registered every driver.
            nextPairImpact = new float[drivers.Count, drivers.Count];
            initialized = true;
        }

        /// <summary>
        /// Returns the first problem as a message, or null. As it checks, it registers drivers
        /// through AddDriver, so the player is registered before any rival.
        /// </summary>
        private string FindSetupProblem()
        {
            if (!settings)
                return "Settings is not assigned. Assign a Derby Settings asset, for example Settings/Foundry Derby Settings.";

            if (!player)
                return "Player is not assigned. Place the player vehicle in the scene before Play and drag it from the Hierarchy. The match reads the player only at startup.";

            if (!player.gameObject.scene.IsValid())
                return "Player refers to a prefab asset. Drag the vehicle from the Hierarchy.";

            if (!arenaFloor)
                return "Arena Floor is not assigned. Assign the Box Collider of the flat arena floor.";

            if (!arenaFloor.enabled)
                return "Arena Floor is disabled. Enable the Box Collider of the arena floor.";

            if (arenaFloor.isTrigger)
                return "Arena Floor is a trigger. Clear Is Trigger on the floor Box Collider.";

            // A dot product below 0.999 means the floor's up axis is tilted more than about 2.6
            // degrees.
            if (Vector3.Dot(arenaFloor.transform.up, Vector3.up) < 0.999f)
                return "Arena Floor is tilted. Set the X and Z rotation of the floor and its parents to 0.";

            if (rivals == null || rivals.Length == 0)
                return "Rivals is empty. Drag the RCCP AI child of each rival vehicle into Rivals.";

            if (!AddDriver(player, null))
                return "Player must be an active, enabled RCCP vehicle with a Rigidbody. Enable the player vehicle.";

            for (int index = 0; index < rivals.Length; index++)
            {
                RCCP_AI ai = rivals[index];

                if (!ai)
                    return $"Rivals element {index} is empty. Drag the GameObject that holds the RCCP AI component (the AI child of the rival vehicle).";

                if (!ai.gameObject.scene.IsValid())
                    return $"Rivals element {index} refers to a prefab asset. Drag the AI child of the rival vehicle from the Hierarchy.";

                if (!ai.enabled || !ai.gameObject.activeInHierarchy)
                    return $"Rivals element {index} ('{ai.name}') is disabled. Enable the RCCP AI component and its GameObject.";

                if (ai.behaviour != RCCP_AI.BehaviourType.ChaseTarget)
                    return $"Rivals element {index} ('{ai.name}') does not use Chase Target. Set Behaviour to Chase Target on its RCCP AI component.";

                // AddDriver rejects a Rigidbody already registered, so a rival that points at the
                // player's car or another rival's car fails here.
                if (!AddDriver(ai.CarController, ai))
                    return $"Rivals element {index} ('{ai.name}') needs its own active RCCP vehicle with a Rigidbody. Do not use the player or another rival's vehicle.";
            }

            return null;
        }

        /// <summary>
        /// Only an initialized match claims the active slot, re-adds NavMesh data removed by
        /// OnDisable and hands control back to the cars.
        /// </summary>
        private void OnEnable()
        {
            if (initialized)
            {
                if (active && active != this)
                {
                    Debug.LogWarning($"Derby Match on '{name}': Another Derby Match ('{active.name}') is already active. Use one Derby Match for each scene. This match stays disabled.", this);
                    enabled = false;
                    return;
                }

                active = this;
                playerHadControl = player.canControl;

                if (navMesh && !navMeshInstance.valid)
                    navMeshInstance = NavMesh.AddNavMeshData(navMesh);
            }

            RCCP_Events.OnRCCPCollisionEnter += OnVehicleCollision;

            if (initialized)
            {
                // Cars drive only while the round is running and they are alive, so re-enabling
                // during the countdown or after the finish leaves them stopped.
                foreach (Driver driver in drivers)
                    SetDriving(driver, State == DerbyState.Running && driver.Alive);
            }
        }

        private void Start()
        {
            ResetRound();
        }

        private void OnDisable()
        {
            RCCP_Events.OnRCCPCollisionEnter -= OnVehicleCollision;

            // A match that never became active leaves the cars, player control and NavMesh alone.
            if (active != this)
                return;

            active = null;

            foreach (Driver driver in drivers)
                SetDriving(driver, false);

            if (player)
                RCCP.SetControl(player, playerHadControl);

            if (navMeshInstance.valid)
                navMeshInstance.Remove();
        }

        private void OnDestroy()
        {
            if (active == this)
                active = null;

            if (navMeshInstance.valid)
                navMeshInstance.Remove();

            // The NavMeshData was created at runtime by BuildNavigation, so the match destroys it.
            if (navMesh)
                Destroy(navMesh);
        }

        /// <summary>
        /// Ignored until setup succeeds, while the component is disabled, or during a replay.
        /// </summary>
        public void ResetRound()
        {
            if (!initialized || !isActiveAndEnabled || RCCP.IsReplayActive)
                return;

            if (notifyingFinish)
            {
                resetRequested = true;
                return;
            }

            State = DerbyState.Countdown;
            Result = DerbyResult.None;
            Winner = null;
            PlayerPlaceTied = false;
            // A countdown of 0 is allowed, but the round always lasts at least 1 second.
            CountdownRemaining = Mathf.Max(0f, settings.countdownSeconds);
            SecondsRemaining = Mathf.Max(1f, settings.roundSeconds);
            nextTargetSelection = 0f;
            Array.Clear(nextPairImpact, 0, nextPairImpact.Length);

            foreach (Driver driver in drivers)
            {
                driver.Integrity = 1f;
                driver.Points = 0;
                driver.KnockedOutAt = double.NegativeInfinity;
                driver.Place = 0;
                driver.Velocity = Vector3.zero;
                driver.Target = null;

                // Statistics are reset even for a destroyed car, which is then skipped and stays
                // out because Alive checks the car.
                if (!driver.Car)
                    continue;

                if (driver.AI)
                {
                    driver.AI.Reload();
                    driver.AI.target = null;
                }

                // Control is taken away before the car is moved, so it stays stopped until the
                // countdown ends.
                SetDriving(driver, false);
                RCCP.Transport(driver.Car, driver.Spawn.position, driver.Spawn.rotation, true);

                if (driver.Car.Damage)
                    RCCP.Repair(driver.Car);

                if (driver.Car.Engine)
                    RCCP.SetEngine(driver.Car, true);
            }

            RoundReset?.Invoke();
        }

        /// <summary>
        /// A car that is not part of the match gives 0.
        /// </summary>
        public float GetIntegrity(RCCP_CarController car) => FindDriver(car)?.Integrity ?? 0f;
        public int GetScore(RCCP_CarController car) => FindDriver(car)?.Points ?? 0;
        public int GetPlace(RCCP_CarController car) => FindDriver(car)?.Place ?? 0;

        private void FixedUpdate()
        {
            if (!initialized || RCCP.IsReplayActive)
                return;

            // When the countdown reaches 0, rivals pick targets and alive cars get control; the
            // round timer starts on the next step.
            if (State == DerbyState.Countdown)
            {
                CountdownRemaining = Mathf.Max(0f, CountdownRemaining - Time.fixedDeltaTime);

                if (CountdownRemaining > 0f)
                    return;

                State = DerbyState.Running;
                SelectTargets();

                foreach (Driver driver in drivers)
                    SetDriving(driver, driver.Alive);

                return;
            }

            if (State != DerbyState.Running)
                return;

            // End conditions are checked before the timer, so a knockout ends the round on the
            // next step, even with time left.
            if (!drivers[0].Alive || RivalsRemaining == 0)
            {
                FinishRound();
                return;
            }

            SecondsRemaining = Mathf.Max(0f, SecondsRemaining - Time.fixedDeltaTime);

            // The exact comparison works because Mathf.Max clamps the timer to 0.
            if (SecondsRemaining == 0f)
            {
                FinishRound();
                return;
            }

            // Rivals retarget every 0.75 seconds, or sooner after a knockout sets
            // nextTargetSelection to 0.
            if (Time.fixedTime >= nextTargetSelection)
                SelectTargets();

            // Collision scoring reads this stored velocity rather than the body's velocity at the
            // time the collision event arrives.
            foreach (Driver driver in drivers)
            {
                if (driver.Alive)
                    driver.Velocity = driver.Body.linearVelocity;
            }
        }

        /// <summary>
        /// Rejects a missing, disabled or inactive car, one without a Rigidbody on its own
        /// GameObject, and a body that is already registered. The spawn pose is the car's current
        /// transform.
        /// </summary>
        private bool AddDriver(RCCP_CarController car, RCCP_AI ai)
        {
            if (!car || !car.enabled || !car.gameObject.activeInHierarchy ||
                !car.TryGetComponent<Rigidbody>(out Rigidbody body) || bodyIndices.ContainsKey(body))
                return false;

            bodyIndices.Add(body, drivers.Count);
            drivers.Add(new Driver
            {
                Car = car,
                AI = ai,
                Body = body,
                Spawn = new Pose(car.transform.position, car.transform.rotation),
                RecoverWhenStuck = ai && ai.checkStuck
            });

            return true;
        }

        private void ConfigurationError(string reason)
        {
            if (navMeshInstance.valid)
                navMeshInstance.Remove();

            Debug.LogWarning($"Derby Match on '{name}': {reason}", this);

            // Rival AIs are disabled so they do not drive on their own while no match controls
            // them.
            if (rivals != null)
            {
                foreach (RCCP_AI ai in rivals)
                {
                    if (ai)
                        ai.enabled = false;
                }
            }

            enabled = false;
        }

        /// <summary>
        /// Bakes the first agent type's settings against a box that matches the floor collider in
        /// world space, then requires every spawn point to be within 2 units of the mesh.
        /// </summary>
        private bool BuildNavigation()
        {
            if (NavMesh.GetSettingsCount() == 0)
                return false;

            NavMeshBuildSettings buildSettings = NavMesh.GetSettingsByIndex(0);
            Transform floor = arenaFloor.transform;
            var source = new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.Box,
                size = Vector3.Scale(arenaFloor.size, floor.lossyScale),
                transform = Matrix4x4.TRS(floor.TransformPoint(arenaFloor.center), floor.rotation, Vector3.one),
                area = 0
            };

            var sources = new List<NavMeshBuildSource> { source };
            Bounds bounds = arenaFloor.bounds;
            // Bounds.Expand grows the total size, so this adds 1 unit on each side in X and Z and
            // 4 units above and below.
            bounds.Expand(new Vector3(2f, 8f, 2f));

            navMesh = NavMeshBuilder.BuildNavMeshData(buildSettings, sources, bounds, Vector3.zero, Quaternion.identity);

            if (!navMesh)
                return false;

            navMeshInstance = NavMesh.AddNavMeshData(navMesh);

            if (!navMeshInstance.valid)
                return false;

            foreach (Driver driver in drivers)
            {
                if (!NavMesh.SamplePosition(driver.Spawn.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    return false;
            }

            return true;
        }

        private Driver FindDriver(RCCP_CarController car)
        {
            return car && car.TryGetComponent<Rigidbody>(out Rigidbody body) && bodyIndices.TryGetValue(body, out int index)
                ? drivers[index]
                : null;
        }

        /// <summary>
        /// Stopping also clears reverseNow, and stuck recovery is on only while driving and only if
        /// the AI had it enabled when it was registered.
        /// </summary>
        private static void SetDriving(Driver driver, bool drive)
        {
            if (!driver.Car)
                return;

            RCCP.SetControl(driver.Car, drive);

            if (driver.AI)
            {
                driver.AI.stopNow = !drive;
                driver.AI.checkStuck = drive && driver.RecoverWhenStuck;

                if (!drive)
                    driver.AI.reverseNow = false;
            }
        }

        /// <summary>
        /// Each alive rival with an AI chases the nearest alive driver, the player included. Its
        /// current target's squared distance is scaled by 0.75, so a new one must be closer than
        /// about 0.87 of the current distance. With a current target at 20 m, the bar is 400 × 0.75
        /// = 300: a car at 18 m (324) does not win, a car at 17 m (289) does.
        /// </summary>
        private void SelectTargets()
        {
            nextTargetSelection = Time.fixedTime + 0.75f;

            for (int index = 1; index < drivers.Count; index++)
            {
                Driver driver = drivers[index];

                if (!driver.Alive || !driver.AI)
                    continue;

                Driver bestTarget = driver.Target != null && driver.Target.Alive ? driver.Target : null;
                float bestDistance = bestTarget != null
                    ? (bestTarget.Body.position - driver.Body.position).sqrMagnitude * 0.75f
                    : float.PositiveInfinity;

                foreach (Driver candidate in drivers)
                {
                    // The current target is skipped because its scaled distance is already in
                    // bestDistance.
                    if (candidate == driver || candidate == bestTarget || !candidate.Alive)
                        continue;

                    float distance = (candidate.Body.position - driver.Body.position).sqrMagnitude;

                    if (distance < bestDistance)
                    {
                        bestTarget = candidate;
                        bestDistance = distance;
                    }
                }

                driver.Target = bestTarget;
                // With no alive candidate, the AI target becomes null.
                driver.AI.target = bestTarget != null ? bestTarget.Car.transform : null;
            }
        }

        /// <summary>
        /// Scores only while the round is running and only between two different registered cars;
        /// the cooldown lets the second report of the same crash be ignored.
        /// </summary>
        private void OnVehicleCollision(RCCP_CarController car, Collision collision)
        {
            if (State != DerbyState.Running || RCCP.IsReplayActive || !collision.rigidbody ||
                !car.TryGetComponent<Rigidbody>(out Rigidbody carBody) ||
                !bodyIndices.TryGetValue(carBody, out int firstIndex) ||
                !bodyIndices.TryGetValue(collision.rigidbody, out int secondIndex) ||
                firstIndex == secondIndex)
                return;

            // Sorting the pair makes both cars' reports of one crash use the same cooldown cell
            // and the same roles.
            int pairAIndex = Mathf.Min(firstIndex, secondIndex);
            int pairBIndex = Mathf.Max(firstIndex, secondIndex);
            Driver pairA = drivers[pairAIndex];
            Driver pairB = drivers[pairBIndex];
            float impulse = collision.impulse.magnitude;
            float minImpulse = Mathf.Max(1f, settings.minimumImpulse);

            if (!pairA.Alive || !pairB.Alive || Time.fixedTime < nextPairImpact[pairAIndex, pairBIndex] || impulse < minImpulse)
                return;

            // The cooldown lasts at least one fixed step, even if samePairInterval is smaller.
            nextPairImpact[pairAIndex, pairBIndex] = Time.fixedTime + Mathf.Max(Time.fixedDeltaTime, settings.samePairInterval);

            Vector3 centerDirection = pairB.Body.worldCenterOfMass - pairA.Body.worldCenterOfMass;
            // Flattened to the horizontal plane; if the centres are stacked vertically, Normalize
            // gives a zero vector and both closing speeds become 0.
            centerDirection.y = 0f;
            centerDirection.Normalize();

            // Each car's closing speed is the part of its stored velocity that points at the other
            // car, with movement away clamped to 0.
            float closingA = Mathf.Max(0f, Vector3.Dot(pairA.Velocity, centerDirection));
            float closingB = Mathf.Max(0f, Vector3.Dot(pairB.Velocity, -centerDirection));
            float totalClosing = closingA + closingB;
            // Below 0.5 m/s of combined closing speed, neither car counts as the aggressor and the
            // ratio is 0.5.
            float aggressorRatio = totalClosing > 0.5f ? closingA / totalClosing : 0.5f;
            float severity = Mathf.InverseLerp(minImpulse, Mathf.Max(minImpulse + 1f, settings.fullDamageImpulse), impulse);
            // With default settings and a 5950 impulse, severity is (5950 − 1400) / (10500 − 1400)
            // = 0.5, so sharedDamage is 0.05 + 0.5 × (0.65 − 0.05) = 0.35.
            float sharedDamage = Mathf.Lerp(0.05f, Mathf.Clamp(settings.maximumDamage, 0.05f, 1f), severity);

            bool pairAKnockedOut;
            // The car closing faster takes less damage. With closing speeds of 8 and 2 the ratio
            // is 0.8, so A takes 0.35 × 0.48 ≈ 0.168 and B takes 0.35 × 0.87 ≈ 0.305. Each car
            // scores only if its own closing speed is above 0.5.
            int pairAPoints = ApplyDamage(pairA, pairB, sharedDamage * Mathf.Lerp(1f, 0.35f, aggressorRatio), closingB, out pairAKnockedOut);
            bool pairBKnockedOut;
            int pairBPoints = ApplyDamage(pairB, pairA, sharedDamage * Mathf.Lerp(0.35f, 1f, aggressorRatio), closingA, out pairBKnockedOut);

            // Events are raised after both cars are damaged, so listeners see the final integrity
            // of both.
            NotifyImpact(pairB, pairAPoints, pairA, pairAKnockedOut);
            NotifyImpact(pairA, pairBPoints, pairB, pairBKnockedOut);
        }

        private int ApplyDamage(Driver victim, Driver aggressor, float damage, float closingSpeed, out bool knockedOut)
        {
            // Damage is capped at the remaining integrity, so points reflect only the integrity
            // actually removed.
            float damageApplied = Mathf.Min(victim.Integrity, damage);
            victim.Integrity -= damageApplied;
            knockedOut = !victim.Alive;
            // For example, removing 0.30 integrity scores 30 points, or 70 if it knocks the car
            // out.
            int points = closingSpeed > 0.5f ? Mathf.RoundToInt(damageApplied * 100f) + (knockedOut ? 40 : 0) : 0;
            aggressor.Points += points;

            if (!knockedOut)
                return points;

            victim.KnockedOutAt = Time.fixedTimeAsDouble;
            SetDriving(victim, false);

            if (victim.AI)
                victim.AI.target = null;

            if (victim.Car.Engine)
                RCCP.SetEngine(victim.Car, false);

            // Forces a retarget on the next running step so rivals stop chasing the knocked-out
            // car.
            nextTargetSelection = 0f;
            return points;
        }

        private void NotifyImpact(Driver aggressor, int points, Driver victim, bool knockedOut)
        {
            if (State == DerbyState.Running && points > 0)
                PointsScored?.Invoke(aggressor.Car, points);

            if (State == DerbyState.Running && knockedOut)
                DriverKnockedOut?.Invoke(victim.Car);
        }

        /// <summary>
        /// Alive drivers rank first, by points and then integrity, both descending. Knocked-out
        /// drivers rank by knockout time, latest first.
        /// </summary>
        private static int CompareStandings(Driver first, Driver second)
        {
            if (first.Alive != second.Alive)
                return first.Alive ? -1 : 1;

            if (!first.Alive)
                return second.KnockedOutAt.CompareTo(first.KnockedOutAt);

            int result = second.Points.CompareTo(first.Points);
            return result != 0 ? result : second.Integrity.CompareTo(first.Integrity);
        }

        /// <summary>
        /// Two alive drivers tie only on equal points and approximately equal integrity; two
        /// knocked-out drivers tie only if knocked out at the same time.
        /// </summary>
        private static bool SharePlace(Driver first, Driver second)
        {
            if (first.Alive != second.Alive)
                return false;

            return first.Alive
                ? first.Points == second.Points && Mathf.Approximately(first.Integrity, second.Integrity)
                : first.KnockedOutAt == second.KnockedOutAt;
        }

        /// <summary>
        /// Places use competition ranking: each driver is compared with the first driver of the
        /// current group, so points of 50, 50 and 20 give places 1, 1 and 3.
        /// </summary>
        private void FinishRound()
        {
            var standings = new List<Driver>(drivers);
            standings.Sort(CompareStandings);
            int currentPlace = 0;

            for (int index = 0; index < standings.Count; index++)
            {
                if (!SharePlace(standings[currentPlace], standings[index]))
                    currentPlace = index;

                standings[index].Place = currentPlace + 1;
            }

            Driver leader = standings[0];
            Driver player = drivers[0];
            // standings[1] always exists because setup requires at least one rival.
            bool leaderTied = standings[1].Place == 1;
            // There is no winner if the leader is knocked out, which means everyone is, or if the
            // leader shares first place.
            Winner = leader.Alive && !leaderTied ? leader.Car : null;
            Result = Winner == player.Car
                ? DerbyResult.Win
                : leader.Alive && leaderTied && player.Place == 1 ? DerbyResult.Draw : DerbyResult.Loss;

            // State changes before the events run, so NotifyImpact stops raising events and
            // handlers see the finished round.
            State = DerbyState.Finished;

            foreach (Driver driver in drivers)
            {
                SetDriving(driver, false);

                if (driver != player && driver.Place == player.Place)
                    PlayerPlaceTied = true;
            }

            // The finally block clears the flag even if a handler throws.
            notifyingFinish = true;

            try
            {
                RoundFinished?.Invoke(Result);
                onRoundFinished?.Invoke();
            }
            finally
            {
                notifyingFinish = false;
            }

            if (resetRequested)
            {
                resetRequested = false;
                ResetRound();
            }
        }

        /// <summary>
        /// Warns about some of the setup problems in the editor only; the full check runs in Awake.
        /// </summary>
        private void OnValidate()
        {
            if (Application.isPlaying)
                return;

            if (arenaFloor && arenaFloor.isTrigger)
            {
                Debug.LogWarning($"Derby Match on '{name}': Arena Floor is a trigger. Clear Is Trigger on the floor Box Collider.", this);
            }
            else if (arenaFloor && Vector3.Dot(arenaFloor.transform.up, Vector3.up) < 0.999f)
            {
                Debug.LogWarning($"Derby Match on '{name}': Arena Floor is tilted. Set the X and Z rotation of the floor and its parents to 0.", this);
            }

            if (rivals == null)
                return;

            for (int index = 0; index < rivals.Length; index++)
            {
                if (rivals[index] && rivals[index].behaviour != RCCP_AI.BehaviourType.ChaseTarget)
                    Debug.LogWarning($"Derby Match on '{name}': Rivals element {index} ('{rivals[index].name}') does not use Chase Target. Set Behaviour to Chase Target on its RCCP AI component.", this);
            }
        }

        /// <summary>
        /// Mutable state for one car, held by the match for the whole session and reset by
        /// ResetRound.
        /// </summary>
        private sealed class Driver
        {
            public RCCP_CarController Car;
            public RCCP_AI AI;
            public Rigidbody Body;
            public Pose Spawn;
            public bool RecoverWhenStuck;
            public Vector3 Velocity;
            public Driver Target;
            /// <summary>
            /// 1 is undamaged; at 0 the driver is knocked out.
            /// </summary>
            public float Integrity = 1f;
            public int Points;
            /// <summary>
            /// Fixed time of the knockout; negative infinity while alive.
            /// </summary>
            public double KnockedOutAt = double.NegativeInfinity;
            public int Place;

            /// <summary>
            /// A destroyed or disabled car counts as out even with integrity left, which can end
            /// the round through RivalsRemaining.
            /// </summary>
            public bool Alive => Car && Car.isActiveAndEnabled && Integrity > 0f;
        }
    }
}
