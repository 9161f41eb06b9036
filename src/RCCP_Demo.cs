#pragma warning disable 0109

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{

    /// <summary>
    /// Adding custom UI managements for Demo Scene.
    /// </summary>
    [MovedFrom(true, sourceNamespace: "")]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/RCCP Demo Manager")]
    public class RCCP_Demo : RCCP_GenericComponent
    {
        /// <summary>
        /// Index of the vehicle that the next spawn uses.
        /// </summary>
        [Min(0f)]
        private int selectedVehicleIndex;

        /// <summary>
        /// Camera mode that the code applies to the player camera when a new vehicle spawns.
        /// </summary>
        [Tooltip("The camera mode that the code applies to the player camera when a new vehicle spawns.")]
        public RCCP_Camera.CameraMode cameraMode;

        /// <summary>
        /// Turns on the low beam headlights of each spawned vehicle.
        /// </summary>
        [Tooltip("If on, each spawned vehicle starts with the low beam headlights on. The vehicle must have a lights component (RCCP_Lights).")]
        public bool isNight;

        private RCCP_CarController[] pooledVehicles;
        private bool warmingUp;
        private int warmUpDone;
        private int warmUpTotal;
        private GameObject loadingOverlay;
        private RectTransform loadingSpinner;
        private TextMeshProUGUI loadingSubLabel;
        private Sprite spinnerSprite;
        private bool spawnInProgress;

        /// <summary>
        /// Shows a loading overlay while a vehicle spawns. The vehicle's deformation solver splits the car mesh at each
        /// spawn and its first collider rebuild is the expensive moment after a spawn. Spawning without the overlay would
        /// hang the viewport on the previous frame until that build finishes. The code creates the overlay canvas at runtime,
        /// so neither the demo sub-scenes nor assets need MonoBehaviours for it.
        /// </summary>
        [Tooltip("If on, the code shows a full-screen loading overlay while a new vehicle spawns and its deformation solver completes its build. The code creates the overlay at runtime, so the scene needs no setup. A pooled vehicle that is ready spawns without the overlay.")]
        public bool showLoadingIndicator = true;

        /// <summary>
        ///Sets the main text of the loading overlay.
        /// </summary>
        [Tooltip("Sets the main text of the loading overlay.")]
        public string loadingIndicatorTextString = "Loading vehicles...";

        /// <summary>
        ///Sets the smaller text under the main text of the loading overlay.
        /// </summary>
        [Tooltip("Sets the smaller text under the main text of the loading overlay. If this field is empty and the warm-up pass is off, the code hides the sub-label. During the warm-up pass (Use Vehicle Pool and Pre Warm Vehicles On Start on), the sub-label shows the progress.")]
        public string loadingIndicatorSubText = "This may take a moment";

        /// <summary>
        /// Sets the minimum time (unscaled seconds) that the overlay stays visible after the spawn completes. A minimum time prevents a one-frame flicker after a fast spawn.
        /// </summary>
        [Tooltip("Sets the minimum time (unscaled seconds) that the overlay stays visible after the spawn completes. A minimum time prevents a one-frame flicker after a fast spawn.")]
        [Min(0f)]
        public float loadingIndicatorMinDuration = 0.2f;

        /// <summary>
        /// Sets the maximum time (unscaled seconds) that the overlay waits for the deformation solver to complete its build. After this time, the code closes the overlay and logs a warning. The solver continues its build in the background.
        /// </summary>
        [Tooltip("Sets the maximum time (unscaled seconds) that the overlay waits for the deformation solver to complete its build. After this time, the code closes the overlay and logs a warning. The solver continues its build in the background.")]
        [Min(1f)]
        public float loadingIndicatorTimeout = 30f;

        /// <summary>
        /// The demo keeps spawned vehicles and uses them again. The first selection of each vehicle creates an instance. Each later selection enables the instance and moves the instance to the spawn position. This removes the spawn release hitch of each later switch.
        /// </summary>
        [Tooltip("If on, the code keeps spawned vehicles and uses them again. The first selection of each vehicle creates an instance. Each later selection enables the instance and moves the instance to the spawn position. If off, the code destroys the old vehicle and creates a new instance at each spawn.")]
        public bool useVehiclePool = true;

        /// <summary>
        /// Prepares all demo vehicles at scene start. The code creates each vehicle one at a time. The code waits until the deformation solver of a vehicle completes its build and disables the instance again. The first selection of each vehicle then moves an instance that already has all solver results. Early switches before all vehicles finish the warm-up use the same pool. Then the build wait happens at first use of each vehicle. Each selection after its warm-up or first use is instant. Scene load takes a few seconds more. Each vehicle stays in memory.
        /// </summary>
        [Tooltip("If on, the code creates and prepares all demo vehicles behind the loading overlay at scene start. Then each selection is instant, but the scene loads a few seconds longer and keeps all vehicles in memory. If off, the code creates each vehicle at its first selection. Use Vehicle Pool must be on.")]
        public bool preWarmVehiclesOnStart = true;

        /// <summary>
        /// Sets the maximum time (unscaled seconds) that the warm-up waits for the deformation solver of one vehicle to complete its build. After this time, the code logs a warning and continues with the next vehicle. A vehicle without a deformation solver does not wait.
        /// </summary>
        [Tooltip("Sets the maximum time (unscaled seconds) that the warm-up waits for the deformation solver of one vehicle to complete its build. After this time, the code logs a warning and continues with the next vehicle. A vehicle without a deformation solver does not wait.")]
        [Min(1f)]
        public float warmUpTimeoutPerVehicle = 10f;

        /// <summary>
        /// The demo repairs a pooled vehicle at each reuse. Repair returns the body to its undamaged state and restores the deformation solver. A pooled vehicle exists once for each could-be player vehicle. The vehicles that the changed map arrangements use stay in the scene. Without repair, a vehicle that crashed in an earlier arrangement would return to that damaged body.
        /// </summary>
        [Tooltip("If on, the code repairs a pooled vehicle each time the vehicle is used again, so each respawn gives a fresh vehicle. The vehicle must have an RCCP_Damage component. Use Vehicle Pool must be on.")]
        public bool repairOnReuse = true;

        /// <summary>
        /// Reports whether the code is not finished with the warm-up pass of the vehicle pool.
        /// </summary>
        public bool IsWarmingUp
        {
            get { return warmingUp; }
        }

        /// <summary>
        /// Reports how many vehicles the code already added to the vehicle pool, from 0 to 1.
        /// </summary>
        public float WarmUpProgress
        {
            get
            {
                if (warmUpTotal <= 0) return 1f;
                return Mathf.Clamp01(warmUpDone / (float)warmUpTotal);
            }
        }

        private void Start()
        {
            if (useVehiclePool && preWarmVehiclesOnStart)
                StartCoroutine(PreWarmRoutine());
        }

        /// <summary>
        /// Sets the vehicle index for new vehicles.
        /// </summary>
        /// <param name="index"></param>
        public void SelectVehicle(int index)
        {
            selectedVehicleIndex = index;
        }

        /// <summary>
        /// Spawns a new vehicle.
        /// </summary>
        public void Spawn()
        {
            RequestSpawn();
        }

        /// <summary>
        /// Spawns a demo vehicle model for an activity. The code gets the index from RCCP_DemoVehicles.vehicles. The activity uses the same spawn flow and deformation-solver wait as the demo menu. The method returns false when the model is not in the registry.
        /// </summary>
        public bool TrySpawnActivity(RCCP_CarController vehiclePrefab, Transform spawnPoint, Action beforeSpawn = null, Vector2? openingOrbit = null)
        {
            return TrySpawnActivity(vehiclePrefab, spawnPoint, beforeSpawn, openingOrbit, null);
        }

        /// <summary>
        /// Spawns a demo vehicle model for an activity and calls the completion callback after activation. The code calls the callback when its overlay wait completes or immediately when a ready pooled vehicle spawns without the overlay.
        /// </summary>
        public bool TrySpawnActivity(RCCP_CarController vehiclePrefab, Transform spawnPoint, Action beforeSpawn, Vector2? openingOrbit, Action afterSpawn)
        {
            var registry = RCCP_DemoVehicles.Instance;
            if (!vehiclePrefab || !spawnPoint || !registry || registry.vehicles == null)
                return false;

            int index = Array.IndexOf(registry.vehicles, vehiclePrefab);
            return index >= 0 && RequestSpawn(index, new Pose(spawnPoint.position, spawnPoint.rotation), beforeSpawn, openingOrbit, afterSpawn);
        }

        /// <summary>
        /// Every public spawn entry funnels through here. A spawn requested during the warm-up or
        /// while another spawn runs returns false and does nothing, not even beforeSpawn.
        /// </summary>
        private bool RequestSpawn(int? activityVehicleIndex = null, Pose? activityPose = null, Action beforeSpawn = null, Vector2? openingOrbit = null, Action afterSpawn = null)
        {
            if (warmingUp || spawnInProgress)
                return false;

            if (beforeSpawn != null)
                beforeSpawn();

            int vehicleIndex = activityVehicleIndex ?? selectedVehicleIndex;

            // The overlay path runs only for a vehicle that must still be built. A ready pooled
            // vehicle, or a disabled manager that cannot start a coroutine, spawns in the same
            // call instead.
            if (!PooledVehicleReady(vehicleIndex) && showLoadingIndicator && Application.isPlaying && gameObject.activeInHierarchy)
                StartCoroutine(SpawnWithIndicator(activityVehicleIndex, activityPose, openingOrbit, afterSpawn));
            else
            {
                RCCP_CarController spawnedVehicle = SpawnNow(activityVehicleIndex, activityPose, openingOrbit);
                // SpawnNow returns null when the registry is empty or the entry has no prefab, so
                // afterSpawn then never runs.
                if (spawnedVehicle && afterSpawn != null)
                    afterSpawn();
            }
            return true;
        }

        private bool PooledVehicleReady(int index)
        {
            if (!useVehiclePool || pooledVehicles == null || pooledVehicles.Length == 0)
                return false;

            // The index is clamped only for this readiness check. An index of 7 in a pool of 3
            // checks slot 2, while SpawnNow later resolves the index on its own.
            index = Mathf.Clamp(index, 0, pooledVehicles.Length - 1);
            RCCP_CarController pooled = pooledVehicles[index];
            if (pooled == null)
                return false;

            RCCP_DeformationSolver solver = pooled.GetComponentInChildren<RCCP_DeformationSolver>(true);
            // A vehicle without a deformation solver counts as ready, because it has no build to
            // wait for.
            return solver == null || solver.IslandsBuilt;
        }

        private IEnumerator SpawnWithIndicator(int? activityVehicleIndex, Pose? activityPose, Vector2? openingOrbit, Action afterSpawn)
        {
            // The guard stays set across the frames of the overlay wait and is cleared only in
            // FinishIndicatorSpawn or OnDisable.
            spawnInProgress = true;
            ShowLoadingIndicator();
            // Two frames let Unity draw the overlay before the instantiation and solver build stall the main thread.
            yield return null;
            yield return null;

            RCCP_CarController spawnedVehicle = SpawnNow(activityVehicleIndex, activityPose, openingOrbit);
            yield return FinishIndicatorSpawn(spawnedVehicle);
            if (spawnedVehicle)
                afterSpawn?.Invoke();
        }

        private RCCP_CarController SpawnNow(int? activityVehicleIndex = null, Pose? activityPose = null, Vector2? openingOrbit = null)
        {
            if (RCCPSceneManager.activePlayerCamera)
                RCCPSceneManager.activePlayerCamera.cameraMode = cameraMode;

            Vector3 oldPosition = Vector3.zero;
            Quaternion oldRot = Quaternion.identity;
            Vector3 oldVelocity = Vector3.zero;
            Vector3 oldAngularVelocity = Vector3.zero;

            RCCP_CarController existingVehicle = RCCPSceneManager.activePlayerVehicle;

            // An activity pose replaces the carry-over of the old vehicle's place and motion.
            // Velocity then stays zero, so the new vehicle starts at rest.
            if (!activityPose.HasValue && existingVehicle)
            {
                oldPosition = existingVehicle.transform.position;
                oldRot = existingVehicle.transform.rotation;
                oldVelocity =  existingVehicle.Rigid.linearVelocity;
                oldAngularVelocity =  existingVehicle.Rigid.angularVelocity;
            }

            RCCP_Camera camera = RCCPSceneManager.activePlayerCamera;

            // Vector3.zero doubles as "no old vehicle", so a vehicle that sits exactly at the
            // world origin also falls back to the camera's position.
            if (!activityPose.HasValue && oldPosition == Vector3.zero && camera)
            {
                oldPosition = camera.transform.position;
                oldRot = camera.transform.rotation;
            }
            // Only the heading is kept. This way a rolled or pitched old vehicle or camera never
            // spawns the new vehicle tilted.
            oldRot = Quaternion.Euler(0, oldRot.eulerAngles.y, 0);
            // Lifting 0.75 units keeps the wheels from spawning inside the ground at the old
            // contact point.
            Vector3 spawnPos = activityPose.HasValue ? activityPose.Value.position : oldPosition + (Vector3.up * 0.75f);
            Quaternion spawnRot = activityPose.HasValue ? activityPose.Value.rotation : oldRot;

            var demoVehicles = RCCP_DemoVehicles.Instance;
            if (demoVehicles == null || demoVehicles.vehicles == null || demoVehicles.vehicles.Length == 0)
            {
                Debug.LogError("RCCP_DemoVehicles registry not found or empty. Assign a vehicle prefab in the registry before spawning.");
                return null;
            }

            // A menu index is clamped and written back, so a stale selection of 9 with 4 entries
            // becomes 3. An activity index comes from Array.IndexOf on the same registry, so it is
            // not clamped.
            int vehicleIndex = activityVehicleIndex ?? Mathf.Clamp(selectedVehicleIndex, 0, demoVehicles.vehicles.Length - 1);
            if (!activityVehicleIndex.HasValue)
                selectedVehicleIndex = vehicleIndex;
            if (vehicleIndex >= demoVehicles.vehicles.Length || !demoVehicles.vehicles[vehicleIndex])
            {
                Debug.LogError("The selected RCCP_DemoVehicles entry has no vehicle prefab.");
                return null;
            }

            if (existingVehicle)
            {
                // The old vehicle is deregistered before it is disabled or destroyed, so the scene
                // manager never holds an inactive or destroyed player vehicle.
                RCCP.DeRegisterPlayerVehicle();

                // A pooled vehicle is only hidden so it can be used again. Any other vehicle has
                // its customizer save key released before it is destroyed.
                if (useVehiclePool && IsPooledVehicle(existingVehicle))
                    existingVehicle.gameObject.SetActive(false);
                else
                {
                    RCCP_Customizer oldCustomizer = existingVehicle.GetComponentInChildren<RCCP_Customizer>(true);
                    if (oldCustomizer)
                        oldCustomizer.ReleaseSaveKey();
                    Destroy(existingVehicle.gameObject);
                }
            }

            RCCP_CarController spawnedVehicle;
            if (useVehiclePool)
            {
                // The registry can grow after the pool is made, so the pool is resized here before
                // the index is read.
                EnsurePoolSize(demoVehicles.vehicles.Length);
                spawnedVehicle = pooledVehicles[vehicleIndex];

                if (spawnedVehicle != null)
                {
                    // The pose is set before the vehicle is enabled, so its enable-time setup runs
                    // at the spawn point and not at the place where it was last hidden.
                    spawnedVehicle.transform.SetPositionAndRotation(spawnPos, spawnRot);
                    spawnedVehicle.gameObject.SetActive(true);
                    RCCP.Transport(spawnedVehicle, spawnPos, spawnRot, true);
                    RCCP.RegisterPlayerVehicle(spawnedVehicle, true, true);
                    // The repair is only requested through a flag. The damage component carries it
                    // out on its own timing.
                    if (repairOnReuse && spawnedVehicle.Damage)
                        spawnedVehicle.Damage.repairNow = true;
                }
                else
                {
                    spawnedVehicle = RCCP.SpawnRCC(demoVehicles.vehicles[vehicleIndex], spawnPos, spawnRot, true, true, true);
                    // The first selection of a model fills its pool slot. From then on that
                    // instance is reused and is never instantiated again.
                    pooledVehicles[vehicleIndex] = spawnedVehicle;
                }
            }
            else
                spawnedVehicle = RCCP.SpawnRCC(demoVehicles.vehicles[vehicleIndex], spawnPos, spawnRot, true, true, true);

            // The old motion carries over only when an old vehicle existed and was moving. A
            // switch at speed keeps driving instead of stopping dead.
            if (oldVelocity != Vector3.zero)
            {
                spawnedVehicle.Rigid.linearVelocity = oldVelocity;
                spawnedVehicle.Rigid.angularVelocity = oldAngularVelocity;
            }

            // The RCCP_Lights component handles the actual head light setup. Low beams keep night scenes visible without
            // requiring each demo vehicle to default to high beams.
            if (isNight && spawnedVehicle.Lights)
                spawnedVehicle.Lights.lowBeamHeadlights = true;

            if (openingOrbit.HasValue && RCCPSceneManager.activePlayerCamera)
                RCCPSceneManager.activePlayerCamera.ApplyActivityOpeningOrbit(spawnedVehicle, openingOrbit.Value);

            return spawnedVehicle;
        }

        /// <summary>
        /// Resizes the pool so the code can store one vehicle for each registry entry.
        /// </summary>
        private void EnsurePoolSize(int size)
        {
            // The pool never shrinks. Existing entries keep their slots, so slot i always belongs
            // to registry entry i.
            if (pooledVehicles != null && pooledVehicles.Length >= size)
                return;

            RCCP_CarController[] resized = new RCCP_CarController[size];
            if (pooledVehicles != null)
                for (int i = 0; i < pooledVehicles.Length; i++)
                    resized[i] = pooledVehicles[i];

            pooledVehicles = resized;
        }

        /// <summary>
        /// Reports whether a vehicle belongs to the vehicle pool.
        /// </summary>
        private bool IsPooledVehicle(RCCP_CarController vehicle)
        {
            if (pooledVehicles == null || vehicle == null)
                return false;

            for (int i = 0; i < pooledVehicles.Length; i++)
            {
                if (pooledVehicles[i] == vehicle)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Creates all demo vehicles, one at a time, and lets each build its deformation mesh before the vehicle is hidden. This front-loads the expensive mesh.Split + AddToIndex + SetTriangles pass so each later switch only enables and moves an already-built instance, matching the first switch's speed. The warm-up waits for each vehicle's build to complete before moving on; otherwise the disable that ends the warm-up could catch some of a background solver's coroutine yields (mid-rebuild), leaving that vehicle's first selection stuck on "not ready" and the loading overlay never closing.
        /// </summary>
        private IEnumerator PreWarmRoutine()
        {
            RCCP_DemoVehicles demoVehicles = RCCP_DemoVehicles.Instance;
            if (demoVehicles == null || demoVehicles.vehicles == null || demoVehicles.vehicles.Length == 0) yield break;

            // Both flags block RequestSpawn until the pass ends, so a menu spawn cannot run while
            // the pool is being filled.
            warmingUp = true;
            spawnInProgress = true;
            warmUpDone = 0;
            warmUpTotal = demoVehicles.vehicles.Length;

            if (showLoadingIndicator) ShowLoadingIndicator();
            // Let the overlay draw before the warm-up starts instantiating.
            yield return null;
            yield return null;

            EnsurePoolSize(warmUpTotal);
            // Warm-up vehicles are placed 500 units above the player, the camera, or else the
            // manager. This keeps them out of sight and out of contact with the scene while they
            // build.
            Vector3 warmUpPos = transform.position + (Vector3.up * 500f);
            if (RCCPSceneManager.activePlayerVehicle) warmUpPos = RCCPSceneManager.activePlayerVehicle.transform.position + (Vector3.up * 500f);
            else if (RCCPSceneManager.activePlayerCamera) warmUpPos = RCCPSceneManager.activePlayerCamera.transform.position + (Vector3.up * 500f);

            for (int i = 0; i < warmUpTotal; i++)
            {
                // OnDisable clears warmingUp, and this check then ends the pass at the next
                // vehicle.
                if (!warmingUp) yield break;

                // A warm-up vehicle has no player and no owner, so StartCar, the fixed update, and any orientation code stay inactive. Only a deformation solver initializes during this pass. OnDisable calls Damage.ResetDamage when a prefab has damage and no solver, which builds that mesh directly. The disable below then completes a solver build and the solver resets the mesh to authored data.
                if (!demoVehicles.vehicles[i]) { warmUpDone++; continue; }
                if (pooledVehicles[i] == null)
                    pooledVehicles[i] = RCCP.SpawnRCC(demoVehicles.vehicles[i], warmUpPos, Quaternion.identity, false, false, false);

                RCCP_CarController warmVehicle = pooledVehicles[i];
                if (warmVehicle == null) { warmUpDone++; continue; }
                if (isNight && warmVehicle.Lights) warmVehicle.Lights.lowBeamHeadlights = true;

                // Disabling while the build coroutine is still running aborts that coroutine with a native Destroy. The first vehicle selection for that model then waited for a build that would never finish and closed the loading overlay only at its timeout. Hitching is irrelevant inside the overlay, so the pass requests maximum islands per step for this vehicle and waits for the build to finish.
                RCCP_DeformationSolver solver = warmVehicle.GetComponentInChildren<RCCP_DeformationSolver>(true);
                // A value of -1 marks "not changed", so the authored step is restored only when
                // the code overrode it.
                int authoredBuildStep = -1;
                if (solver != null && solver.isActiveAndEnabled)
                {
                    authoredBuildStep = solver.islandsPerBuildStep;
                    solver.islandsPerBuildStep = 0;
                }

                // Every timeout is at least one second, even when the field is set lower in code.
                float deadline = Time.realtimeSinceStartup + Mathf.Max(1f, warmUpTimeoutPerVehicle);
                while (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt && Time.realtimeSinceStartup < deadline)
                    yield return null;

                if (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt)
                    Debug.LogWarning("RCCP_Demo: warm-up of '" + warmVehicle.name + "' timed out after " + Mathf.Max(1f, warmUpTimeoutPerVehicle).ToString("F1") + "s. Its deformation solver had not finished building; its first selection may still wait on the overlay.", warmVehicle);

                if (solver != null && authoredBuildStep >= 0)
                    solver.islandsPerBuildStep = authoredBuildStep;

                // The vehicle is disabled only after its wait ends, whether by a finished build or
                // by the timeout.
                warmVehicle.gameObject.SetActive(false);
                warmUpDone++;
                if (loadingSubLabel != null) loadingSubLabel.text = warmUpDone + " / " + warmUpTotal;
                yield return null;            
            }

            // After the pass ends, the sub-label returns to the configured text, so a later spawn
            // overlay does not show a stale "n / n".
            warmingUp = false;
            spawnInProgress = false;
            if (loadingSubLabel != null) loadingSubLabel.text = loadingIndicatorSubText;
            HideLoadingIndicator();
        }

        /// <summary>
        /// The deformation solver builds its mesh islands with a small per-frame budget (RCCP_DeformationSolver.BuildStep). When the budget is large, the build finishes within a few frames and each frame hitches a little. A demo player who selects another vehicle within that window overwrites the body colliders while the solver still uses their waffle islands, and Unity reports "Matching island not found in resulting meshes - This should never happen!". The code waits here until the solver finishes building. The overlay timeout still applies, and the overlay then closes even while the build continues in the background.
        /// </summary>
        private IEnumerator WaitForDeformationInitialization(RCCP_CarController spawnedVehicle)
        {
            if (spawnedVehicle == null)
                yield break;

            RCCP_DeformationSolver solver = spawnedVehicle.GetComponentInChildren<RCCP_DeformationSolver>(true);
            // Nothing is waited on when there is no vehicle, no active solver, or an already-built
            // solver.
            if (solver == null || !solver.isActiveAndEnabled || solver.IslandsBuilt)
                yield break;

            float timeout = Mathf.Max(1f, loadingIndicatorTimeout);
            float deadline = Time.realtimeSinceStartup + timeout;
            // The loop checks for null each frame, because the solver can be destroyed while the
            // wait runs.
            while (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt && Time.realtimeSinceStartup < deadline)
                yield return null;

            if (solver != null && solver.isActiveAndEnabled && !solver.IslandsBuilt)
                Debug.LogWarning("RCCP_Demo: deformation initialization for '" + spawnedVehicle.name + "' did not finish within " + timeout.ToString("F1") + " seconds. Closing the loading indicator; the solver can continue initializing in the background.", spawnedVehicle);
        }

        private IEnumerator FinishIndicatorSpawn(RCCP_CarController spawnedVehicle)
        {
            yield return WaitForDeformationInitialization(spawnedVehicle);

            // Unscaled timer: a demo sub-scene may set Time.timeScale to 0 (CarDetailsScene), so WaitForSeconds
            // would hang and leave the overlay stuck on.
            float timer = 0f;
            // The minimum time counts after the build wait, not from when the overlay appeared.
            while (timer < loadingIndicatorMinDuration)
            {
                timer += Time.unscaledDeltaTime;
                yield return null;
            }

            HideLoadingIndicator();
            // The guard is cleared only after the overlay hides, so no second spawn can start
            // while the overlay is still closing.
            spawnInProgress = false;
        }

        private void Update()
        {
            if (loadingOverlay != null && loadingOverlay.activeSelf && loadingSpinner != null)
                loadingSpinner.Rotate(0f, 0f, -270f * Time.unscaledDeltaTime);
        }

        private void ShowLoadingIndicator()
        {
            // The overlay is built lazily on first use and then reused for every later spawn.
            if (loadingOverlay == null)
                CreateLoadingIndicator();
            loadingOverlay.SetActive(true);
        }

        private void HideLoadingIndicator()
        {
            if (loadingOverlay != null)
                loadingOverlay.SetActive(false);
        }

        /// <summary>
        /// Builds the overlay canvas with the code, so the demo sub-scenes need no canvas setup and no SerializeField
        /// references that could reconnect incorrectly. The canvas uses a fixed resolution reference (1920x1080). The UI
        /// render system scales the canvas to any screen, so the overlay has the same layout on every display.
        /// </summary>
        private void CreateLoadingIndicator()
        {
            Color brandOrange = new Color(1f, 0.478f, 0f, 1f);

            loadingOverlay = new GameObject("RCCP_SpawnLoadingOverlay");
            loadingOverlay.layer = 5; // UI

            Canvas canvas = loadingOverlay.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 500 draws the overlay above the demo's other screen-space
            // canvases that sort lower.
            canvas.sortingOrder = 500;

            CanvasScaler scaler = loadingOverlay.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 weights width and height equally. At 3840x1080 the scale is
            // sqrt(2·1), about 1.41.
            scaler.matchWidthOrHeight = 0.5f;

            loadingOverlay.AddComponent<GraphicRaycaster>();

            // Full-screen dim panel
            GameObject dimObject = CreateUIElement("Dim", loadingOverlay.transform);
            Image dimImage = dimObject.AddComponent<Image>();
            dimImage.color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
            // The dim panel takes raycasts, so while the overlay is up, menu clicks underneath
            // cannot start another action.
            dimImage.raycastTarget = true;
            FillParent(dimImage.rectTransform);

            // Spinning ring (procedurally generated sprite)
            GameObject spinnerObject = CreateUIElement("Spinner", loadingOverlay.transform);
            Image spinnerImage = spinnerObject.AddComponent<Image>();
            spinnerImage.sprite = GetSpinnerSprite();
            spinnerImage.color = brandOrange;
            spinnerImage.raycastTarget = false;
            loadingSpinner = spinnerImage.rectTransform;
            loadingSpinner.sizeDelta = new Vector2(72f, 72f);
            loadingSpinner.anchoredPosition = new Vector2(0f, 52f);

            // Main label. RCCP_UIFonts.TextFont is a Liberation Sans SDF with the Latin Extended fallback the demo UI uses. The overlay is created at runtime, so a font registry asset would be assigned only while running in the editor. Without an explicit font, the built game logs the missing font and frame-rate-stutters while the overlay already exists to cover a vehicle spawn.
            TextMeshProUGUI labelText = CreateUIElement("Label", loadingOverlay.transform).AddComponent<TextMeshProUGUI>();
            labelText.font = RCCP_UIFonts.TextFont;
            labelText.text = loadingIndicatorTextString;
            labelText.fontSize = 34f;
            labelText.color = new Color(0.92f, 0.92f, 0.95f, 1f);
            labelText.alignment = TextAlignmentOptions.Center;
            labelText.fontStyle = FontStyles.Bold;
            labelText.raycastTarget = false;
            labelText.rectTransform.sizeDelta = new Vector2(800f, 50f);
            labelText.rectTransform.anchoredPosition = new Vector2(0f, -18f);

            // Sub label: shows the provided text, or the warm-up progress when the warm-up pass is active
            if (!string.IsNullOrEmpty(loadingIndicatorSubText) || (useVehiclePool && preWarmVehiclesOnStart))
            {
                TextMeshProUGUI subText = CreateUIElement("SubLabel", loadingOverlay.transform).AddComponent<TextMeshProUGUI>();
                subText.font = RCCP_UIFonts.TextFont;
                subText.text = loadingIndicatorSubText;
                subText.fontSize = 17f;
                subText.color = new Color(0.62f, 0.64f, 0.7f, 1f);
                subText.alignment = TextAlignmentOptions.Center;
                subText.raycastTarget = false;
                subText.rectTransform.sizeDelta = new Vector2(800f, 30f);
                subText.rectTransform.anchoredPosition = new Vector2(0f, -52f);
                loadingSubLabel = subText;
            }

            // The overlay is created hidden. ShowLoadingIndicator turns it on right after the
            // first build.
            loadingOverlay.SetActive(false);
        }

        private GameObject CreateUIElement(string elementName, Transform parent)
        {
            GameObject element = new GameObject(elementName, typeof(RectTransform));
            element.layer = 5; // UI
            RectTransform rectTransform = (RectTransform)element.transform;
            rectTransform.SetParent(parent, false);
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            return element;
        }

        private void FillParent(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Builds the spinner as a procedural sprite: a white ring whose alpha fades in around its circumference (UI images tint the sprite's pixels, so the ring is white and the image color shows). The code rotates the ring 270 degrees per second during the wait, so the builder sets the orange color once at creation.
        /// </summary>
        private Sprite GetSpinnerSprite()
        {
            if (spinnerSprite != null)
                return spinnerSprite;

            const int resolution = 128;
            // The center lies at 63.5, so pixel centers 0 through 127 are symmetric around it. The
            // outer radius is 61.5 and the inner radius is 50.5.
            float center = resolution / 2f - 0.5f;
            float outerRadius = center - 2f;
            float innerRadius = outerRadius - 11f;

            Texture2D tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            tex.name = "RCCP_SpawnLoadingSpinner";
            tex.hideFlags = HideFlags.HideAndDontSave;

            Color32[] pixels = new Color32[resolution * resolution];
            for (int y = 0; y < resolution; y++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    // Each clamp gives a one-pixel soft edge, so the ring has anti-aliased inner
                    // and outer rims.
                    float ringAlpha = Mathf.Clamp01(outerRadius - radius) * Mathf.Clamp01(radius - innerRadius);
                    // Atan2 maps to 0..1 around the ring. Alpha then rises from 0 to full over one
                    // turn, which forms the fading tail.
                    float arcAngle = Mathf.Atan2(dy, dx) / (2f * Mathf.PI) + 0.5f;
                    byte alpha = (byte)(255f * ringAlpha * arcAngle);
                    pixels[y * resolution + x] = new Color32(255, 255, 255, alpha);
                }
            }

            tex.SetPixels32(pixels);
            // Apply with makeNoLongerReadable set to true frees the CPU copy of the pixels once
            // they are uploaded.
            tex.Apply(false, true);
            spinnerSprite = Sprite.Create(tex, new Rect(0f, 0f, resolution, resolution), new Vector2(0.5f, 0.5f), 100f);
            spinnerSprite.name = "RCCP_SpawnLoadingSpinner";
            spinnerSprite.hideFlags = HideFlags.HideAndDontSave;
            return spinnerSprite;
        }

        private void OnDisable()
        {
            // Scene unload or disabling stops the manager mid-spawn, so the code clears the overlay and the spawn guard here.
            StopAllCoroutines();
            HideLoadingIndicator();
            spawnInProgress = false;
            warmingUp = false;
        }

        private void OnDestroy()
        {
            if (loadingOverlay != null)
                Destroy(loadingOverlay);
            if (spinnerSprite != null)
            {
                // Sprite.Create does not take ownership of the texture, so the texture and the
                // sprite are destroyed separately.
                if (spinnerSprite.texture != null)
                    Destroy(spinnerSprite.texture);
                Destroy(spinnerSprite);
            }
        }

        /// <summary>
        /// Restarts the scene.
        /// </summary>
        public void RestartScene()
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// Quits the application.
        /// </summary>
        public void Quit()
        {
            Application.Quit();
        }

    }

}
