/*
 * Stand-in for the game host's UI: the window manager with its named window groups, the camera
 * windows, the ranged-trap window, the radial menu, player input actions and preferences.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public delegate void XUiEvent_OnPressEventHandler(XUiController _sender, int _mouseButton);

public class XUiView
{
    public bool IsVisible = true;
    public XUiController Controller;
}

public class XUiV_Texture : XUiView
{
    public Texture Texture;
}

public class XUiV_Sprite : XUiView
{
    public Color Color;
    public Vector2i Size;
    public void SetColorImmediately(Color color) => Color = color;
}

public class XUiController
{
    public XUi xui;
    public XUiWindowGroup windowGroup;
    public XUiView ViewComponent;
    public bool IsDirty;
    public string Id;
    public readonly List<XUiController> Children = new List<XUiController>();
    public event XUiEvent_OnPressEventHandler OnPress;

    public void Press(int mouseButton) => OnPress?.Invoke(this, mouseButton);
    public bool HasPressHandler => OnPress != null;

    public void AddChild(XUiController child)
    {
        child.xui = xui;
        child.windowGroup = windowGroup;
        Children.Add(child);
    }

    public XUiController GetChildById(string id)
    {
        foreach (XUiController c in Children)
        {
            XUiController found = c.Id == id ? c : c.GetChildById(id);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public virtual void OnOpen() => Children.ForEach(c => c.OnOpen());
    public virtual void OnClose() => Children.ForEach(c => c.OnClose());
    public virtual void Update(float _dt) => Children.ForEach(c => c.Update(_dt));
}

public class GUIWindow
{
    public string Id;
    public bool isModal = true;
}

public class XUiWindowGroup : GUIWindow
{
    public XUiController Controller;
}

public class GUIWindowManager
{
    private readonly Dictionary<string, XUiWindowGroup> windows = new Dictionary<string, XUiWindowGroup>();
    private readonly List<XUiWindowGroup> open = new List<XUiWindowGroup>();

    public void Add(XUiWindowGroup group) => windows[group.Id] = group;
    public GUIWindow GetWindow(string name) => windows.TryGetValue(name, out XUiWindowGroup w) ? w : null;

    public bool TryGetWindow(string name, out GUIWindow window)
    {
        window = GetWindow(name);
        return window != null;
    }

    public bool IsWindowOpen(string name) => open.Exists(w => w.Id == name);

    public void Open(string name, bool modal)
    {
        XUiWindowGroup group = windows[name];
        if (open.Contains(group))
        {
            return;
        }
        open.Add(group);
        GameHost.Report("window opened: " + name);
        group.Controller.OnOpen();
    }

    public void Close(string name) => Close(GetWindow(name), false);

    public void Close(GUIWindow window, bool fromCloseAll)
    {
        if (window is XUiWindowGroup group && open.Remove(group))
        {
            GameHost.Report("window closed: " + group.Id);
            group.Controller.OnClose();
        }
    }

    public void CloseAllOpenModalWindows() => new List<XUiWindowGroup>(open).ForEach(w => Close(w, true));

    internal void Update(float dt) => new List<XUiWindowGroup>(open).ForEach(w => { if (open.Contains(w)) w.Controller.Update(dt); });
}

public class CursorController
{
    public bool Hidden;
    public void SetCursorHidden(bool hidden) => Hidden = hidden;
}

public class XUi
{
    public LocalPlayerUI playerUI;
    public XUiM_PlayerInventory PlayerInventory;
}

public class LocalPlayerUI
{
    public EntityPlayerLocal entityPlayer;
    public GUIWindowManager windowManager = new GUIWindowManager();
    public XUi xui;
    public PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public CursorController CursorController = new CursorController();
}

public class PlayerAction
{
    public string Name;
    public bool IsPressed { get; set; }
    public PlayerAction(string name) { Name = name; }
}

public class PlayerTwoAxisAction
{
    public float X { get; set; }
    public float Y { get; set; }
}

public class PlayerActionsGUI
{
    public PlayerAction Submit = new PlayerAction("Submit");
    public PlayerTwoAxisAction Look = new PlayerTwoAxisAction();
}

public class PlayerActionsPermanent
{
    public PlayerAction Activate = new PlayerAction("Activate");
}

public class PlayerActionsLocal
{
    public PlayerAction Activate = new PlayerAction("Activate");
    public PlayerAction Primary = new PlayerAction("Primary");
    public PlayerTwoAxisAction Look = new PlayerTwoAxisAction();
    public PlayerActionsGUI GUIActions = new PlayerActionsGUI();
    public PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}

public enum EnumGamePrefs
{
    GamePadInvert, MouseInvert, DebugHUDEnabled, OptionsHUDDrawCrosshair, OptionsHUDCrosshairScale, OptionsHUDCrosshairOpacity, OptionsHUDCrosshairColor
}

public static class GamePrefs
{
    public static readonly Dictionary<EnumGamePrefs, object> Values = new Dictionary<EnumGamePrefs, object>
    {
        [EnumGamePrefs.GamePadInvert] = false,
        [EnumGamePrefs.MouseInvert] = false,
        [EnumGamePrefs.DebugHUDEnabled] = true,
        [EnumGamePrefs.OptionsHUDDrawCrosshair] = true,
        [EnumGamePrefs.OptionsHUDCrosshairScale] = 1f,
        [EnumGamePrefs.OptionsHUDCrosshairOpacity] = 1f,
        [EnumGamePrefs.OptionsHUDCrosshairColor] = 0
    };
    public static bool GetBool(EnumGamePrefs pref) => (bool)Values[pref];
    public static float GetFloat(EnumGamePrefs pref) => (float)Values[pref];
    public static int GetInt(EnumGamePrefs pref) => (int)Values[pref];
}

public class OcclusionManager
{
    public static OcclusionManager Instance = new OcclusionManager();
    public bool MultipleCameras = true;
    public void SetMultipleCameras(bool value) => MultipleCameras = value;
}

/// <summary>A camera view of a powered block: a small preview in a trap window, or maximised as "powercamera".</summary>
public class XUiC_CameraWindow : XUiController
{
    public static bool hackyIsOpeningMaximizedWindow;
    public static string lastWindowGroup = string.Empty;
    public static bool firstPass = true;
    public TileEntity TileEntity;
    public bool UseEdgeDetection;
    public bool maximizedWindow;
    public IPowerSystemCamera cameraController;
    public Camera sensorCamera;
    public RenderTexture myRenderTexture;
    public XUiV_Texture cameraView = new XUiV_Texture();
    public XUiView cameraClick = new XUiView();
    public Transform cameraParentTransform;
    public float nextModifiedTime;

    public XUiC_CameraWindow()
    {
        ViewComponent = new XUiView();
        cameraClick.Controller = new XUiController();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnOpen()
    {
        maximizedWindow = hackyIsOpeningMaximizedWindow;
        hackyIsOpeningMaximizedWindow = false;
        CreateCamera();
        cameraClick.Controller.OnPress += OnPreviewClicked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateCamera()
    {
        sensorCamera = new GameObject("sensorCamera").AddComponent<Camera>();
        myRenderTexture = new RenderTexture();
        cameraView.Texture = myRenderTexture;
        cameraView.IsVisible = true;
    }

    /// <summary>Maximises the preview into the "powercamera" group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPreviewClicked(XUiController _sender, int _mouseButton)
    {
        hackyIsOpeningMaximizedWindow = true;
        lastWindowGroup = windowGroup.Id;
        xui.playerUI.windowManager.Close(windowGroup, false);
        ((XUiC_PowerCameraWindowGroup)((XUiWindowGroup)xui.playerUI.windowManager.GetWindow("powercamera")).Controller).TileEntity = TileEntity;
        xui.playerUI.windowManager.Open("powercamera", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update(float _dt) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnClose()
    {
        cameraClick.Controller.OnPress -= OnPreviewClicked;
        cameraController?.SetUserAccessing(-1);
        TileEntity?.SetUserAccessing(false);
        cameraController = null;
        cameraParentTransform = null;
        if (sensorCamera != null)
        {
            UnityEngine.Object.Destroy(sensorCamera.gameObject);
            sensorCamera = null;
        }
        xui.playerUI.entityPlayer.SetCameraAttachedToPlayer(true, false);
        xui.playerUI.CursorController.SetCursorHidden(false);
    }
}

public class XUiC_PowerCameraWindowGroup : XUiController
{
    public TileEntity TileEntity;
    public bool UseEdgeDetection;
    public XUiC_CameraWindow CameraWindow;

    public override void OnOpen()
    {
        CameraWindow.TileEntity = TileEntity;
        CameraWindow.UseEdgeDetection = UseEdgeDetection;
        base.OnOpen();
    }
}

public class XUiC_PowerRangedTrapWindowGroup : XUiController
{
    public TileEntity tileEntity;
    public XUiC_CameraWindow cameraWindowPreview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnOpen()
    {
        cameraWindowPreview.TileEntity = tileEntity;
        base.OnOpen();
    }
}

public class XUiC_RadialEntry
{
    public int CommandIndex;
    public string Icon;
    public string Text;
}

/// <summary>The hold-to-open radial menu: entries, a selection, and a callback for the pick.</summary>
public class XUiC_Radial : XUiController
{
    public delegate void CommandHandlerDelegate(XUiC_Radial radial, int commandIndex, RadialContextAbs context);
    public delegate bool RadialStillValidDelegate(XUiC_Radial radial, RadialContextAbs context);

    public abstract class RadialContextAbs { }

    public class RadialContextBlock : RadialContextAbs
    {
        public Vector3i BlockPos;
        public BlockValue BlockValue;
        public EntityPlayerLocal EntityFocusing;
        public BlockActivationCommand[] Commands;
    }

    public RadialContextAbs context;
    public XUiC_RadialEntry[] menuItem = new XUiC_RadialEntry[0];
    public bool[] menuItemState = new bool[0];
    public int selectedIndex = -1;
    public float openTime;
    public float displayDelay = 0.3f;
    public bool IsOpen;
    private CommandHandlerDelegate handler;
    private RadialStillValidDelegate validator;

    public void ResetRadialEntries()
    {
        menuItem = new XUiC_RadialEntry[0];
        menuItemState = new bool[0];
        selectedIndex = -1;
    }

    /// <summary>
    /// In this stub the atlas, text and highlighted arguments are ignored and the entry keeps only
    /// selectionText as its Text, while the game's radial menu uses them for the entries it draws.
    /// </summary>
    public void CreateRadialEntry(int commandIdx, string icon, string atlas = "UIAtlas", string text = "", string selectionText = "", bool highlighted = false)
    {
        Array.Resize(ref menuItem, menuItem.Length + 1);
        Array.Resize(ref menuItemState, menuItemState.Length + 1);
        menuItem[^1] = new XUiC_RadialEntry { CommandIndex = commandIdx, Icon = icon, Text = selectionText };
        menuItemState[^1] = true;
    }

    /// <summary>
    /// In this stub the icon and hasSpecialAction arguments are ignored, while the game's radial
    /// menu uses them for what it shows.
    /// </summary>
    public void SetCommonData(string icon, CommandHandlerDelegate handler, RadialContextAbs context, int preSelected, bool hasSpecialAction, RadialStillValidDelegate validator)
    {
        this.handler = handler;
        this.context = context;
        this.validator = validator;
        selectedIndex = preSelected;
    }

    /// <summary>Fills the radial with a block's activation commands.</summary>
    public void SetCurrentBlockData(WorldBase world, Vector3i pos, BlockValue blockValue, EntityAlive entityFocusing)
    {
        ResetRadialEntries();
        BlockActivationCommand[] commands = blockValue.Block.GetBlockActivationCommands(world, blockValue, pos, entityFocusing);
        for (int i = 0; i < commands.Length; i++)
        {
            CreateRadialEntry(i, commands[i].icon, "UIAtlas", string.Empty, Localization.Get("blockcommand_" + commands[i].text));
            menuItemState[i] = commands[i].enabled;
        }
        RadialContextBlock ctx = new RadialContextBlock { BlockPos = pos, BlockValue = blockValue, EntityFocusing = entityFocusing as EntityPlayerLocal, Commands = commands };
        SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(xui.playerUI.playerInput.Activate),
            (radial, index, c) => blockValue.Block.OnBlockActivated(commands[index].text, world, pos, blockValue, entityFocusing as EntityPlayerLocal),
            ctx, -1, false, (radial, c) => true);
    }

    public void Open()
    {
        IsOpen = true;
        openTime = Time.time;
        GameHost.Report("radial: " + string.Join(" | ", Array.ConvertAll(menuItem, (e) => e.Text + (menuItemState[Array.IndexOf(menuItem, e)] ? "" : " (disabled)"))));
    }

    /// <summary>A left click runs the selected enabled entry; a right click cancels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update(float _dt)
    {
        if (!IsOpen)
        {
            return;
        }
        if (!validator(this, context) || Input.GetMouseButtonDown(1))
        {
            IsOpen = false;
            GameHost.Report("radial closed");
            return;
        }
        if (Input.GetMouseButtonDown(0) && selectedIndex >= 0 && selectedIndex < menuItem.Length && menuItemState[selectedIndex])
        {
            IsOpen = false;
            GameHost.Report("radial picked: " + menuItem[selectedIndex].Text);
            handler(this, menuItem[selectedIndex].CommandIndex, context);
        }
    }
}

namespace GUI_2
{
    public static class UIUtils
    {
        public static string GetButtonIconForAction(PlayerAction action) => "[" + action.Name + "]";
    }
}

namespace Platform
{
    public class PlayerInputManager
    {
        public enum InputStyle { Keyboard, Gamepad }
        public InputStyle CurrentInputStyle = InputStyle.Keyboard;
    }

    public class NativePlatformInfo
    {
        public PlayerInputManager Input = new PlayerInputManager();
    }

    public static class PlatformManager
    {
        public static NativePlatformInfo NativePlatform = new NativePlatformInfo();
    }
}
