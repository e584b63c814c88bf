// Stand-in for the game's assembly (Assembly-CSharp): EFT.UI and EFT.UI.Matchmaker, the menu,
// location selection, deploy screen, message windows and error screens. Only the members the
// ArenaMapPort client calls; screens are MonoBehaviours that record what they show.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JsonType;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EFT.UI
{
    public enum EEftScreenType { None, Menu, LocationSelection, MatchmakerTimeHasCome }

    public partial class EftScreenManager
    {
        public static EftScreenManager _instance;

        public EEftScreenType CurrentScreenType { get; set; }

        public bool CheckCurrentScreen(EEftScreenType type) => CurrentScreenType == type;
    }

    /// <summary>The main menu screen.</summary>
    public partial class MenuScreen : MonoBehaviour
    {
        public Profile ShownProfile { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(Profile profile, EFT.UI.Matchmaker.MatchmakerPlayersController matchmaker, ESessionMode sessionMode)
        {
            ShownProfile = profile;
            gameObject.SetActive(true);
            if (EftScreenManager._instance != null) EftScreenManager._instance.CurrentScreenType = EEftScreenType.Menu;
        }
    }

    public partial class ErrorScreen : MonoBehaviour
    {
        public string Title;
        public string Message;
    }

    /// <summary>The always-present UI root: error screens.</summary>
    public partial class PreloaderUI : MonoBehaviourSingleton<PreloaderUI>
    {
        public ErrorScreen ErrorScreen;
        public ErrorScreen UnknownErrorScreen;
        public EFT.InputSystem.EmptyInputNode _criticalErrorScreenContainer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowErrorScreen(string header, string message, Action closeManuallyCallback)
        {
            if (ErrorScreen == null) return;
            ErrorScreen.Title = header;
            ErrorScreen.Message = message;
            ErrorScreen.gameObject.SetActive(true);
        }
    }

    /// <summary>A shown dialog: raises one of its events when it closes.</summary>
    public partial class DialogWindowContext
    {
        public event Action OnAccept;
        public event Action OnDecline;
        public event Action OnClose;
        public event Action OnCloseSilent;
    }

    public partial class MessageWindow : MonoBehaviour
    {
        public TextMeshProUGUI _message;
        public string Caption;
        public Action AcceptAction;

        public TextAlignmentOptions MessageAlignment
        {
            get => _message != null ? _message.alignment : TextAlignmentOptions.Center;
            set { if (_message != null) _message.alignment = value; }
        }

        public DialogWindowContext Show(string caption, string text, Action acceptAction)
        {
            Caption = caption;
            if (_message != null) _message.text = text;
            AcceptAction = acceptAction;
            gameObject.SetActive(true);
            var context = new DialogWindowContext();
            context.OnAccept += () => acceptAction?.Invoke();
            context.OnClose += () => gameObject.SetActive(false);
            return context;
        }
    }

    /// <summary>The item UI's context: owns the message windows.</summary>
    public partial class ItemUiContext : MonoBehaviour
    {
        public static ItemUiContext Instance { get; set; }

        public MessageWindow _messageWindow;
        public MessageWindow _scrolledMessageWindow;

        public bool MessageWindowActive => _messageWindow != null && _messageWindow.gameObject.activeSelf;
        public bool ScrolledMessageWindowActive => _scrolledMessageWindow != null && _scrolledMessageWindow.gameObject.activeSelf;

        public DialogWindowContext ShowMessageWindow(string description, Action acceptAction, Action cancelAction, string caption = null,
            float time = 0f, bool forceShow = false, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
        {
            if (_messageWindow == null) return null;
            if (!forceShow && MessageWindowActive) return null;
            _messageWindow.MessageAlignment = alignment;
            var context = _messageWindow.Show(caption, description, acceptAction);
            if (cancelAction != null) context.OnDecline += cancelAction;
            return context;
        }

        public DialogWindowContext ShowScrolledMessageWindow(string description, Action acceptAction, Action cancelAction, string caption = null,
            float time = 0f, bool forceShow = false)
        {
            if (_scrolledMessageWindow == null) return null;
            if (!forceShow && ScrolledMessageWindowActive) return null;
            var context = _scrolledMessageWindow.Show(caption, description, acceptAction);
            if (cancelAction != null) context.OnDecline += cancelAction;
            return context;
        }
    }

    public partial class SettingsScreen : MonoBehaviour { }
    public partial class PostFXPreview : MonoBehaviour { }

    public partial class CommonUI : MonoBehaviourSingleton<CommonUI>
    {
        public SettingsScreen SettingsScreen;
    }

    public partial class GameUI : MonoBehaviourSingleton<GameUI>
    {
        public PostFXPreview PostFXPreview;
    }

    /// <summary>The in-raid battle screen; its controller shows the raid start info.</summary>
    public partial class EftBattleUIScreen : MonoBehaviour
    {
        public partial class RaidBattleUIScreenController
        {
            public bool RaidStartInfoShown { get; private set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ShowRaidStartInfo()
            {
                RaidStartInfoShown = true;
            }
        }
    }
}

namespace EFT.UI.Matchmaker
{
    public partial class MatchmakerPlayersController { }

    /// <summary>A screen's controller: raises OnClose when the screen closes.</summary>
    public partial class ScreenController
    {
        public event Action OnClose;

        public void CloseScreen() => OnClose?.Invoke();
    }

    /// <summary>The deploy ("time has come") screen shown while a raid loads.</summary>
    public partial class MatchmakerTimeHasCome : MonoBehaviour
    {
        public ScreenController ScreenController;
        public RaidSettings ShownRaidSettings { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(IEftSession session, RaidSettings raidSettings, MatchmakerPlayersController matchmaker)
        {
            ShownRaidSettings = raidSettings;
            ScreenController = new ScreenController();
            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
            ScreenController?.CloseScreen();
        }
    }

    /// <summary>The location selection screen.</summary>
    public partial class MatchMakerSelectionLocationScreen : MonoBehaviour
    {
        public Transform _locationButtonsContainer;
        public RaidSettings ShownRaidSettings { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowInternal(RaidSettings raidSettings)
        {
            ShownRaidSettings = raidSettings;
            gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            gameObject.SetActive(false);
        }

        public partial class SelectionLocationScreenController
        {
            public RaidSettings RaidSettings;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool UpdateSelectedDateTime()
            {
                if (RaidSettings == null) return false;
                RaidSettings.SelectedDateTime = EDateTime.CURR;
                return true;
            }
        }
    }

    /// <summary>The panel that shows a location's time and weather before a raid.</summary>
    public partial class LocationConditionsPanel : MonoBehaviour
    {
        private bool _needTimerUpdate;
        private EDateTime _selectedDateTime;

        public TextMeshProUGUI _currentPhaseTime;
        public TextMeshProUGUI _nextPhaseTime;
        public MonoBehaviour _amTimeToggle;
        public MonoBehaviour _pmTimeToggle;
        public Image _weatherIcon;

        public EDateTime SelectedDateTime
        {
            get => _selectedDateTime;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _selectedDateTime = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(IEftSession session, RaidSettings raidSettings, bool takeFromCurrent)
        {
            _needTimerUpdate = true;
            if (raidSettings != null) SelectedDateTime = raidSettings.SelectedDateTime;
        }
    }
}
