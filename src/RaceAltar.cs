/*
 * World object that labels itself from plugin text settings and, on a tap from the local player,
 * opens the race UI. Which screen opens depends on that player's altar state kept by
 * ValheimRacesPlugin.
 */
using UnityEngine;

// Altar de raça: fica no mundo, qualquer jogador interage e escolhe a raça.
public class RaceAltar : MonoBehaviour, Interactable, Hoverable
{
    public string GetHoverName() => ValheimRacesPlugin.Text_AltarNome.Value;
    public float GetHoverOffset() => 0f;
    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        string prefix = ValheimRacesPlugin.Text_AltarNome.Value;
        // A pending switch outranks an earlier choice, so the prompt reads as choosing again.
        if (player != null && !ValheimRacesPlugin.HasPendingAltarSwitch(player) && ValheimRacesPlugin.HasChosenRaceViaAltar(player))
            return prefix + "\n" + ValheimRacesPlugin.Text_AltarHoverTrocar.Value;
        return prefix + "\n" + ValheimRacesPlugin.Text_AltarHoverEscolher.Value;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = user as Player;
        // Only the local player's own interaction opens the UI.
        if (player == null || player != Player.m_localPlayer) return false;

        // A pending switch reopens the choice screen; only a settled altar choice gets the switch
        // panel.
        if (ValheimRacesPlugin.HasPendingAltarSwitch(player))
            RaceAltarUI.Open(player, false);
        else if (ValheimRacesPlugin.HasChosenRaceViaAltar(player))
            RaceAltarUI.OpenSwitchPanel(player);
        else
            RaceAltarUI.Open(player, false);

        return true;
    }

    /// <summary>
    /// Using items on the altar does nothing.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
