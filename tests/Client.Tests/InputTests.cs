/*
 * Checks how the client's windows claim input: the wheel over the meter's list scrolls it and
 * turns off camera zoom, and the review window takes a chat-focused context and frees the cursor,
 * giving both back once closed.
 */
using CombatMeter.Shared;
using ProjectM;
using ProjectM.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using static ClientHarness;

public class InputTests
{
    [Fact]
    public void OpenWindowTakesChatFocusAndTheCursorAndTheWheelOverAListBlocksGameScrolling()
    {
        using var game = new ClientHarness();
        InputAction zoom = new("Zoom"), move = new("Move");
        zoom.Enable(); move.Enable();
        // The actions are mapped to their analog kinds so they can be told apart; the test expects
        // zoom to be turned off and move to stay on.
        game.InputSystem._AnalogInputActions[zoom] = AnalogInputAction.CameraZoom;
        game.InputSystem._AnalogInputActions[move] = AnalogInputAction.Move;
        (Cursor.lockState, Cursor.visible) = (CursorLockMode.Locked, false);
        game.Frame();
        game.Accept(EncounterKind.Boss);
        game.Encounter(Fight("Alpha", EncounterKind.Boss, 1, EncounterStatus.Active,
            Enumerable.Range(1, 6).Select(x => Player((ulong)x, "P" + x, 100 * x)).ToArray()));
        var row = game.Row("CombatMeter HUD", "P6");
        game.Point(row);
        Input.mouseScrollDelta = new Vector2(0, -1);
        game.Frame();
        // One wheel notch down over the six-player list moves its content to 22.
        Assert.Equal(22, row.parent.Cast<RectTransform>().anchoredPosition.y);
        Assert.Equal((false, true), (zoom.enabled, move.enabled));
        // With the pointer at (5, 5), away from the meter, zoom is turned back on.
        Input.mousePosition = new Vector3(5, 5);
        game.Frame();
        Assert.True(zoom.enabled);
        game.Press(KeyCode.F8);
        // Opening the review pushes exactly one chat-focused context and unlocks and shows the
        // cursor.
        Assert.IsType<ClientChatSystem.ChatFocusedInputContext>(Assert.Single(game.InputSystem.InputContexts));
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        game.Press(KeyCode.Tab);
        game.Press(KeyCode.Return);
        Assert.False(game.Window("CombatMeter Review").activeSelf);
        // The context goes one frame after the window closes, and the cursor returns to the
        // locked, hidden state set before the test.
        game.Frame();
        Assert.Empty(game.InputSystem.InputContexts);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
    }
}
