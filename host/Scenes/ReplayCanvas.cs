// The replay's UI as a scene holds it (shared by the scenes that play replays): the replay bar that the dashboard
// canvas carries (RCCP_UI_ReplayPanel wired to its buttons, timeline and labels, a desktop bar and a mobile layout, the
// drag surface), the demo hint, and the clip shelf a tester uses to list, play and delete saved clips.
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QualeVo.Host
{
    static class ReplayCanvas
    {
        static readonly string[] ShotNames = { "Auto", "TV", "Chase", "Orbit", "Free", "Hood" };

        /// <summary>
        /// The replay director, the object "Replay Clips" with the clip shelf, and the demo hint on the dashboard's canvas.
        /// </summary>
        public static void Build(Transform canvas)
        {
            Host.Build.Object("Replay Director").AddComponent<RCCP_ReplayDirector>();
            Host.Build.Object("Replay Clips").AddComponent<ReplayClipShelf>();

            // The demo hint: a prompt while driving and the replay's refusals.
            RCCP_UI_ReplayDemoHint hint = Host.Build.Rect("Replay Hint", canvas, new Vector2(0f, 440f), new Vector2(900f, 50f)).gameObject.AddComponent<RCCP_UI_ReplayDemoHint>();
            hint.hintRoot = Label("Replay Prompt", hint.transform, "Press P to watch the replay", Vector2.zero, new Vector2(900f, 50f)).gameObject;
            hint.statusText = Label("Replay Status", hint.transform, "", new Vector2(0f, -50f), new Vector2(900f, 50f));
        }

        /// <summary>
        /// The replay bar of a canvas, on the panel (the canvas's own component, so it stays active): the inactive
        /// overlay with the drag surface, the desktop bar and the mobile layout, and the reveal blocker.
        /// </summary>
        public static void Overlay(RCCP_UI_ReplayPanel panel, Transform canvas)
        {
            RectTransform overlay = Host.Build.Stretch("Replay Overlay", canvas);
            panel.panelRoot = overlay.gameObject;
            panel.canvasGroup = overlay.gameObject.AddComponent<CanvasGroup>();
            overlay.gameObject.AddComponent<RCCP_UI_PageFader>();
            panel.dragSurface = Host.Build.Image("Drag Surface", overlay, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0f));
            Fill(panel.dragSurface.rectTransform);

            RectTransform desktop = Host.Build.Rect("Desktop Bar", overlay, new Vector2(0f, -440f), new Vector2(1800f, 200f));
            panel.desktopRoot = desktop.gameObject;
            panel.desktop = Controls(panel, desktop, "", 1700f, false);
            RectTransform mobile = Host.Build.Rect("Mobile Bar", overlay, new Vector2(0f, -400f), new Vector2(1800f, 280f));
            panel.mobileRoot = mobile.gameObject;
            panel.mobile = Controls(panel, mobile, "Mobile ", 1500f, true);
            mobile.gameObject.SetActive(false);

            panel.revealBlocker = Host.Build.Image("Reveal Blocker", overlay, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0f));
            Fill(panel.revealBlocker.rectTransform);
            panel.revealBlocker.gameObject.SetActive(false);
            overlay.gameObject.SetActive(false);
        }

        /// <summary>One layout's controls, named with the prefix, wired to the panel as its scene file would be.</summary>
        static RCCP_UI_ReplayPanel.Controls Controls(RCCP_UI_ReplayPanel panel, Transform bar, string prefix, float trackWidth, bool mobile)
        {
            var c = new RCCP_UI_ReplayPanel.Controls();
            c.playPauseButton = TextButton(prefix + "Play Pause", bar, "", new Vector2(-820f, 40f), new Vector2(90f, 70f));
            c.playPauseButton.onClick.AddListener(panel.TogglePause);
            c.playIcon = Label("Play Icon", c.playPauseButton.transform, ">", Vector2.zero, new Vector2(90f, 70f)).gameObject;
            c.pauseIcon = Label("Pause Icon", c.playPauseButton.transform, "||", Vector2.zero, new Vector2(90f, 70f)).gameObject;
            c.rewindButton = TextButton(prefix + "Rewind", bar, "<<", new Vector2(-720f, 40f), new Vector2(90f, 70f));
            c.speedButton = TextButton(prefix + "Speed", bar, "1x", new Vector2(-620f, 40f), new Vector2(90f, 70f));
            c.speedButton.onClick.AddListener(panel.CycleSpeed);
            c.speedLabel = c.speedButton.GetComponentInChildren<TextMeshProUGUI>(true);
            c.timeLabel = Label(prefix + "Time", bar, "0:00", new Vector2(-520f, 40f), new Vector2(100f, 40f));
            c.lengthLabel = Label(prefix + "Length", bar, "0:00", new Vector2(620f, 40f), new Vector2(100f, 40f));

            // The timeline: a 0-1 slider whose handle slides over the whole track; the markers lie on the same track.
            Slider timeline = Host.Build.Image(prefix + "Timeline", bar, new Vector2(50f, 40f), new Vector2(trackWidth * 0.6f, 30f), new Color(0.3f, 0.3f, 0.3f)).gameObject.AddComponent<Slider>();
            RectTransform slide = Host.Build.Stretch("Handle Slide Area", timeline.transform);
            timeline.handleRect = Host.Build.Image("Handle", slide, Vector2.zero, new Vector2(16f, 40f)).rectTransform;
            timeline.targetGraphic = timeline.handleRect.GetComponent<Image>();
            timeline.onValueChanged.AddListener(panel.OnTimelineValueChanged);
            c.timeline = timeline;
            RectTransform markers = Host.Build.Stretch("Markers", timeline.transform);
            Button impact = TextButton("Impact Marker Template", markers, "", Vector2.zero, new Vector2(14f, 30f));
            Label("Count", impact.transform, "", new Vector2(0f, 30f), new Vector2(40f, 30f));
            c.impactMarkerTemplate = (RectTransform)impact.transform;
            c.impactMarkerTemplate.gameObject.SetActive(false);
            c.cutMarkerTemplate = Host.Build.Image("Cut Marker Template", markers, Vector2.zero, new Vector2(4f, 30f)).rectTransform;
            c.cutMarkerTemplate.gameObject.SetActive(false);
            c.markerMergeDistance = mobile ? 24f : 0f;

            c.saveButton = TextButton(prefix + "Save", bar, "SAVE", new Vector2(720f, 40f), new Vector2(110f, 70f));
            c.saveButton.onClick.AddListener(panel.SaveReplay);
            c.exitButton = TextButton(prefix + "Exit", bar, "EXIT", new Vector2(840f, 40f), new Vector2(110f, 70f));
            c.exitButton.onClick.AddListener(panel.ExitReplay);
            c.resumeButton = TextButton(prefix + "Resume", bar, "RESUME", new Vector2(720f, -50f), new Vector2(230f, 70f));
            c.resumeButton.onClick.AddListener(panel.ResumeReplay);
            c.resumeLabel = c.resumeButton.GetComponentInChildren<TextMeshProUGUI>(true);

            // The shot buttons; the mobile layout keeps them in a popup.
            Transform shots = bar;
            if (mobile)
            {
                c.shotPopupButton = TextButton(prefix + "Shots", bar, "AUTO", new Vector2(-300f, -50f), new Vector2(160f, 70f));
                c.shotPopupButton.onClick.AddListener(panel.ToggleShotPopup);
                c.shotPopupLabel = c.shotPopupButton.GetComponentInChildren<TextMeshProUGUI>(true);
                c.shotPopupRoot = Host.Build.Rect(prefix + "Shot Popup", bar, new Vector2(-300f, 200f), new Vector2(700f, 80f)).gameObject;
                shots = c.shotPopupRoot.transform;
            }

            c.shotButtons = new Button[ShotNames.Length];
            for (int i = 0; i < ShotNames.Length; i++)
            {
                int index = i;
                c.shotButtons[i] = TextButton(prefix + ShotNames[i], shots, ShotNames[i].ToUpperInvariant(), new Vector2(-600f + 110f * i, mobile ? 0f : -50f), new Vector2(100f, 60f));
                c.shotButtons[i].onClick.AddListener(() => panel.SelectShotIndex(index));
            }

            if (mobile) c.shotPopupRoot.SetActive(false);
            c.focusPrevButton = TextButton(prefix + "Focus Previous", bar, "<", new Vector2(150f, -50f), new Vector2(60f, 60f));
            c.focusPrevButton.onClick.AddListener(panel.FocusPrevious);
            c.focusNextButton = TextButton(prefix + "Focus Next", bar, ">", new Vector2(430f, -50f), new Vector2(60f, 60f));
            c.focusNextButton.onClick.AddListener(panel.FocusNext);
            c.focusLabel = Label(prefix + "Focus", bar, "-", new Vector2(290f, -50f), new Vector2(200f, 50f));
            c.tagLabel = Label(prefix + "Tag", bar, "REPLAY", new Vector2(-700f, 110f), new Vector2(400f, 40f));
            return c;
        }

        static TextMeshProUGUI Label(string name, Transform parent, string text, Vector2 position, Vector2 size)
        {
            TextMeshProUGUI label = Host.Build.Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.raycastTarget = false;
            return label;
        }

        static Button TextButton(string name, Transform parent, string text, Vector2 position, Vector2 size)
        {
            Image image = Host.Build.Image(name, parent, position, size, new Color(0.15f, 0.16f, 0.18f, 1f));
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Label("Label", image.transform, text, Vector2.zero, size);
            return button;
        }

        static void Fill(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }
    }

    /// <summary>
    /// Host-side helper (what a tester's clip menu would do): lists the saved replay clips newest first, plays one
    /// through the replay director (by its number in the list, or a file path), and deletes one. Each prints its result.
    /// </summary>
    public class ReplayClipShelf : MonoBehaviour
    {
        /// <summary>Prints the saved clips, newest first, numbered from 1.</summary>
        public void List()
        {
            string[] clips = RCCP.ListReplayClips();
            Debug.Log("replay clips: " + clips.Length);
            for (int i = 0; i < clips.Length; i++)
                Debug.Log((i + 1) + ". " + Path.GetFileName(clips[i]));
        }

        /// <summary>Loads a clip (its number in List, or a path) and plays it; a refused file or start says why.</summary>
        public void Play(string clip)
        {
            string path = Resolve(clip);
            if (!RCCP_ReplayClipIO.Load(path, out RCCP_ReplayClip loaded, out string error))
            {
                Debug.LogWarning("replay clip refused: " + error);
                return;
            }

            RCCP_ReplayStartResult result = RCCP.PlayReplayClip(loaded);
            RCCP_ReplayDirector director = RCCP_ReplayDirector.Current;
            Debug.Log("replay clip '" + loaded.name + "': " + result + (director != null && director.LastStartMessage.Length > 0 ? " (" + director.LastStartMessage + ")" : ""));
        }

        /// <summary>Deletes a clip (its number in List, or a path).</summary>
        public void Delete(string clip)
        {
            string path = Resolve(clip);
            Debug.Log("replay clip " + Path.GetFileName(path) + (RCCP_ReplayClipIO.Delete(path) ? " deleted" : " not deleted"));
        }

        static string Resolve(string clip)
        {
            string[] clips = RCCP.ListReplayClips();
            return int.TryParse(clip, out int number) && number >= 1 && number <= clips.Length ? clips[number - 1] : clip;
        }
    }
}
