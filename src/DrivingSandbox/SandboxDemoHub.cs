/*
 * Runs a single hub that persists across scene loads: it shows a grid of demo cards in the main
 * menu scene, previews the selected card, loads that card's scene asynchronously and brings the
 * user back to the menu. Awake checks every reference, claims the static instance and wires the
 * button listeners, the grid navigation and the sceneLoaded handler. selectedIndex is shared by
 * the menu preview and the in-example title, and isLoading blocks selection and new loads while
 * WaitForScene polls the load. ShowCurrentScene picks the menu or game panel by comparing the
 * active scene path with menuScenePath.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox
{
    /// <summary>
    /// The first hub to pass Awake's checks becomes the static instance and is kept with
    /// DontDestroyOnLoad, and any later copy destroys itself.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class SandboxDemoHub : MonoBehaviour
    {
        #region Inspector

        [Header("Modules"), Tooltip("Modules generated from the Sandbox registry.")]
        [SerializeField] private Module[] modules;
        [Tooltip("Full path of the Main Menu scene.")]
        [SerializeField] private string menuScenePath;

        [Header("Card Colors"), Tooltip("Outline and title color for the selected module.")]
        [SerializeField] private Color selectedCardColor = new Color32(255, 180, 58, 255);
        [Tooltip("Card outline color for the other modules.")]
        [SerializeField] private Color normalCardColor = new Color(0.149f, 0.161f, 0.176f, 1f);
        [Tooltip("Title color for the other modules.")]
        [SerializeField] private Color normalTitleColor = new Color32(237, 242, 242, 255);

        [Header("Panels"), Tooltip("Card menu shown in the Main Menu scene.")]
        [SerializeField] private GameObject menuPanel;
        [Tooltip("Return navigation shown in an example.")]
        [SerializeField] private GameObject gamePanel;
        [Tooltip("Input-blocking panel shown during scene changes.")]
        [SerializeField] private GameObject loadingPanel;

        [Header("Preview"), Tooltip("Selected module preview image.")]
        [SerializeField] private RawImage previewImage;
        [Tooltip("Selected module title.")]
        [SerializeField] private Text previewTitle;
        [Tooltip("Selected module description.")]
        [SerializeField] private Text previewDescription;
        [Tooltip("Selected module controls.")]
        [SerializeField] private Text previewControls;

        [Header("Labels"), Tooltip("Title beside the return navigation.")]
        [SerializeField] private Text gameTitle;
        [Tooltip("Scene loading progress.")]
        [SerializeField] private Text loadingLabel;
        [Tooltip("Recoverable menu error message.")]
        [SerializeField] private Text statusLabel;
        [Tooltip("Recoverable return error shown over the example.")]
        [SerializeField] private Text gameStatusLabel;

        [Header("Buttons"), Tooltip("Starts the selected example.")]
        [SerializeField] private Button playButton;
        [Tooltip("Returns to Main Menu.")]
        [SerializeField] private Button homeButton;
        [Tooltip("Card buttons in the same order as Modules.")]
        [SerializeField] private Button[] moduleButtons;

        /// <summary>
        /// Shared by every hub copy, and OnDestroy clears it only when the destroyed object is the
        /// registered hub.
        /// </summary>
        private static SandboxDemoHub instance;
        /// <summary>
        /// Kept while an example runs, so returning to the menu reselects the same card.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// True from a successful LoadSceneAsync call until WaitForScene sees the operation finish,
        /// and it guards selection, play and return.
        /// </summary>
        private bool isLoading;
        #endregion

        #region Properties

        public Module[] Modules => modules;
        public bool IsLoading => isLoading;
        public bool IsAtMenu => SceneManager.GetActiveScene().path == menuScenePath;
        public int SelectedIndex => selectedIndex;

        /// <summary>
        /// Clears the static reference when a play session starts, so a hub left over from an
        /// earlier session is not treated as live.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetInstance() { instance = null; }
        #endregion

        #region Methods
        private void Awake()
        {
            // A second hub, such as the copy in a scene that is loaded again, is deactivated first
            // so its UI neither shows nor takes input before the deferred Destroy runs.
            if (instance && instance != this)
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
                return;
            }
            // Later code uses all of these references without null checks. If any check fails, the
            // component is disabled before instance is set, so no listeners or handlers are
            // registered and another hub can still take over.
            if (modules == null || modules.Length == 0 || moduleButtons == null ||
                moduleButtons.Length != modules.Length || !menuPanel || !gamePanel || !loadingPanel ||
                !previewImage || !previewTitle || !previewDescription || !previewControls ||
                !gameTitle || !loadingLabel || !statusLabel || !playButton || !homeButton ||
                !gameStatusLabel || string.IsNullOrEmpty(menuScenePath))
            {
                Debug.LogError("Demo Hub is incomplete. Assign the empty fields on the Sandbox Demo Hub component, or import the Driving Sandbox package again.", this);
                enabled = false;
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            for (var i = 0; i < moduleButtons.Length; i++)
            {
                // Copies the loop counter so each listener captures its own index and not the
                // final value of i.
                var index = i;
                if (moduleButtons[i]) moduleButtons[i].onClick.AddListener(() => SelectModule(index));
            }
            playButton.onClick.AddListener(PlaySelected);
            homeButton.onClick.AddListener(ReturnToMenu);
            ConfigureMenuNavigation();
            SceneManager.sceneLoaded += OnSceneLoaded;
            loadingPanel.SetActive(false);
            // Fills the preview with the first card. If modules[0] is null, SelectModule returns
            // and the preview stays empty.
            SelectModule(0);
            // The hub may start in an example scene instead of the menu, so the panels are chosen
            // from the scene that is actually active.
            ShowCurrentScene();
        }

        private void OnDestroy()
        {
            // A rejected duplicate must not unsubscribe the registered hub's handler or clear its
            // instance.
            if (instance != this) return;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            instance = null;
        }

        public void SelectModule(int index)
        {
            // Ignored while loading, and for indices outside modules or pointing to null entries,
            // which leaves the previous selection on screen.
            if (isLoading || modules == null || index < 0 || index >= modules.Length || modules[index] == null) return;
            selectedIndex = index;
            var module = modules[index];
            previewTitle.text = module.Title.ToUpperInvariant();
            previewTitle.color = selectedCardColor;
            previewDescription.text = module.Description;
            previewControls.text = module.Controls;
            previewImage.texture = module.Thumbnail;
            previewImage.uvRect = PreviewCrop(module.Thumbnail);
            statusLabel.text = string.Empty;
            // A module with no scene path can be previewed but not started.
            playButton.interactable = !string.IsNullOrEmpty(module.ScenePath);
            // Recolors every card so that only the selected one uses selectedCardColor for both
            // its outline and its child text named "Title".
            for (var i = 0; i < moduleButtons.Length; i++)
            {
                if (!moduleButtons[i]) continue;
                if (moduleButtons[i].targetGraphic)
                    moduleButtons[i].targetGraphic.color = i == index ? selectedCardColor : normalCardColor;
                var label = moduleButtons[i].transform.Find("Title");
                if (label && label.TryGetComponent(out Text text))
                    text.color = i == index ? selectedCardColor : normalTitleColor;
            }
        }
        #endregion

        #region UI And Navigation

        public void PlaySelected()
        {
            // Starting an example is allowed only from the menu scene.
            if (isLoading || !IsAtMenu || modules == null || selectedIndex < 0 || selectedIndex >= modules.Length) return;
            var module = modules[selectedIndex];
            if (module != null) LoadScene(module.ScenePath, module.Title);
        }

        public void ReturnToMenu()
        {
            if (isLoading || IsAtMenu) return;
            LoadScene(menuScenePath, "Main Menu");
        }

        private void LoadScene(string path, string title)
        {
            // CanStreamedLevelBeLoaded rejects scenes missing from the build, and in that case the
            // error is shown and isLoading stays false so the user can try again.
            if (string.IsNullOrEmpty(path) || !Application.CanStreamedLevelBeLoaded(path))
            {
                ShowLoadError("Scene unavailable. Select Tools > ValvoLor Games > Driving Sandbox > Demo Hub > Configure Build Scenes… in the Editor.");
                return;
            }
            AsyncOperation operation;
            try
            {
                operation = SceneManager.LoadSceneAsync(path, LoadSceneMode.Single);
            }
            catch (System.Exception exception)
            {
                ShowLoadError("Could not open " + title + ": " + exception.Message);
                return;
            }
            if (operation == null)
            {
                ShowLoadError("Could not open " + title + ". Please try again.");
                return;
            }
            // isLoading is set only after an operation exists, so none of the failure paths above
            // can leave the hub stuck in the loading state.
            isLoading = true;
            // Undoes any paused time, muted audio or locked cursor left by the example before the
            // loading panel appears.
            RestoreNavigationState();
            loadingPanel.SetActive(true);
            loadingLabel.text = "Loading " + title + "...";
            // The coroutine runs on this persistent object, so the Single-mode scene change does
            // not stop it.
            StartCoroutine(WaitForScene(operation, title));
        }

        private IEnumerator WaitForScene(AsyncOperation operation, string title)
        {
            while (!operation.isDone)
            {
                // Async scene progress stops at 0.9 until activation, so dividing by 0.9 maps that
                // point to 100%. For example, progress 0.45 becomes 0.5, which shows as 50%.
                loadingLabel.text = "Loading " + title + "  " + Mathf.RoundToInt(Mathf.Clamp01(operation.progress / 0.9f) * 100f) + "%";
                yield return null;
            }
            isLoading = false;
            loadingPanel.SetActive(false);
            ShowCurrentScene();
        }

        /// <summary>
        /// Runs as well as the end of WaitForScene. Both calls just reapply the panel state for the
        /// active scene, so running it twice is harmless.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) { ShowCurrentScene(); }

        private void ShowCurrentScene()
        {
            var atMenu = IsAtMenu;
            menuPanel.SetActive(atMenu);
            gamePanel.SetActive(!atMenu);
            gameStatusLabel.text = string.Empty;
            if (atMenu)
            {
                statusLabel.text = string.Empty;
                SelectModule(selectedIndex);
            }
            else
            {
                // Matches the active scene to a module by path. If none matches, selectedIndex and
                // gameTitle keep their previous values.
                for (var i = 0; i < modules.Length; i++)
                {
                    if (modules[i] != null && modules[i].ScenePath == SceneManager.GetActiveScene().path)
                    {
                        selectedIndex = i;
                        gameTitle.text = modules[i].Title.ToUpperInvariant();
                        gameTitle.color = selectedCardColor;
                        break;
                    }
                }
            }
            // Keyboard/gamepad focus belongs to the 2D menu. In a driving scene it must not remain on the card under
            // the cursor and convert the next Space/W/Arrow key into a hidden UI activation.
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(atMenu ? moduleButtons[selectedIndex].gameObject : null);
            RestoreNavigationState();
        }

        /// <summary>
        /// Writes both labels because a failure can happen from either panel, and only the label on
        /// the active panel is visible.
        /// </summary>
        private void ShowLoadError(string message)
        {
            statusLabel.text = message;
            gameStatusLabel.text = message;
        }

        private void ConfigureMenuNavigation()
        {
            // With 7 cards, index 6 (second row, second column) gets left 5 and up 1. Its right
            // and down neighbours fall past the end, so both lead to playButton instead.
            for (var i = 0; i < moduleButtons.Length; i++)
            {
                if (!moduleButtons[i]) continue;
                moduleButtons[i].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnLeft = i % 5 > 0 ? moduleButtons[i - 1] : playButton,
                    selectOnRight = i % 5 < 4 && i + 1 < moduleButtons.Length ? moduleButtons[i + 1] : playButton,
                    selectOnUp = i >= 5 ? moduleButtons[i - 5] : playButton,
                    selectOnDown = i + 5 < moduleButtons.Length ? moduleButtons[i + 5] : playButton
                };
            }
            // The Play button closes the loop: down goes to the first card and up goes to the last
            // one.
            playButton.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnDown = moduleButtons[0],
                selectOnUp = moduleButtons[moduleButtons.Length - 1]
            };
        }

        /// <summary>
        /// Resets the global time scale, audio pause and cursor state, which an example may have
        /// changed.
        /// </summary>
        private static void RestoreNavigationState()
        {
            Time.timeScale = 1f;
            AudioListener.pause = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Returns a centered UV window with a 16:9 shape. A 2048×1024 texture (ratio 2) gives
        /// width 0.889 at x 0.056, and a square texture gives height 0.5625 at y 0.219. A missing
        /// or zero-height texture gets the full rect.
        /// </summary>
        private static Rect PreviewCrop(Texture2D texture)
        {
            const float frame = 16f / 9f;
            if (!texture || texture.height == 0) return new Rect(0f, 0f, 1f, 1f);
            var source = (float)texture.width / texture.height;
            if (source > frame)
            {
                var width = frame / source;
                return new Rect((1f - width) * 0.5f, 0f, width, 1f);
            }
            var height = source / frame;
            return new Rect(0f, (1f - height) * 0.5f, 1f, height);
        }
        #endregion

        [System.Serializable]
        public sealed class Module
        {
            [Tooltip("Stable module folder key.")]
            public string Key;
            [Tooltip("Card and preview title.")]
            public string Title;
            [Tooltip("Short description of the example.")]
            public string Description;
            [Tooltip("Controls specific to this example.")]
            public string Controls;
            [Tooltip("Full scene path registered in Build Settings.")]
            public string ScenePath;
            [Tooltip("Runtime copy of the module preview.")]
            public Texture2D Thumbnail;
        }
    }
}
