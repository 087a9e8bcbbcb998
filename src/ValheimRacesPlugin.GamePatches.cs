/*
 * Harmony patches and small helpers that hook scene setup, the main-menu character screen, the
 * player life cycle, equipment visuals, chat, AI senses and ground contact to apply race visuals
 * and abilities. The registration patches add the altar prefab to ZNetScene and to the Hammer's
 * piece table when those objects wake. The menu patches keep a preview race in static fields, and
 * the cancel patch resets those fields. The skin and hair prefixes rewrite or skip vanilla color
 * calls, except while IsApplyingRace is set. Network shutdown clears the per-session caches, and
 * the tooltip helpers append rich-text lines to a DescriptionScope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

public partial class ValheimRacesPlugin
{
    /// <summary>
    /// Writes the line to the context held in the command scope's args and also to the plugin log,
    /// so the same text appears in both places.
    /// </summary>
    private void LogCommandLine(string line, ref CommandScope scope)
    {
		scope.args.Context.AddString(line);
		Logger.LogInfo(line);
	}


	/// <summary>
	/// Builds "label: value" with only the value wrapped in a ColorAccent color tag, for example
	/// "Speed: &lt;color=…&gt;+10%&lt;/color&gt;".
	/// </summary>
	private static void AddStatLine(string label, string value, ref DescriptionScope tooltip) {tooltip.parts.Add(label + ": <color=" + ColorAccent + ">" + value + "</color>");}

	private static void AddAbilityLine(string label, string description, bool isDebuff, ref DescriptionScope tooltip)
	{
		// Debuffs get ColorAbilityDebuff and everything else gets ColorAbilityBuff. Unlike
		// AddStatLine, the whole line is colored, label included.
		string color = isDebuff ? ColorAbilityDebuff : ColorAbilityBuff;
		tooltip.parts.Add("<color=" + color + ">" + label + ": " + description + "</color>");
	}

	private static void AddPercentStat(float multiplier, string label, ref DescriptionScope tooltip)
	{
		// Turns a multiplier into a signed percent change: 1.15 becomes 15 and prints "+15%", and
		// 0.8 becomes -20 and prints "-20%", with the minus sign coming from the number itself.
		// Changes smaller than 0.1 percent, such as 1.0 or 1.0005, add no line.
		float percent = (multiplier - 1f) * 100f;
		if (Mathf.Abs(percent) < 0.1f) return;
		AddStatLine(label, string.Format("{0}{1:0}%", percent > 0f ? "+" : "", percent), ref tooltip);
	}

	private static void AddFlatStat(float value, string label, ref DescriptionScope tooltip)
{
	// Only an exact zero is skipped. The "0" format rounds to a whole number, so 5 prints "+5", -3
	// prints "-3" and 2.6 prints "+3".
	if (value == 0f) return;
	AddStatLine(label, string.Format("{0}{1:0}", value > 0f ? "+" : "", value), ref tooltip);
}


	private void RegisterRaceName(string id, string defaultName)
	{
		// Stores whatever TextConfig returns for the key "Nome_" + id, with defaultName passed
		// along. Calling this again with the same id overwrites the earlier entry.
		RaceNameTexts[id] = TextConfig("Translation - Nomes de Raca", "Nome_" + id, defaultName);
	}

	[HarmonyPatch(typeof(ZNetScene), "Awake")]
	private static class RegisterAltarPrefabInZNetScenePatch
	{
		/// <summary>
		/// Runs after ZNetScene.Awake. The Contains check keeps a repeated Awake from adding the
		/// altar twice. The hashed-name dictionary is read through reflection and is keyed by the
		/// stable hash of the prefab name, which lets name-based lookups resolve the altar. If that
		/// field can't be read, the dictionary step is skipped and only m_prefabs is updated.
		/// </summary>
		private static void Postfix(ZNetScene __instance)
		{
			if (Instance == null || AltarPrefab == null || __instance == null) return;
			if (__instance.m_prefabs.Contains(AltarPrefab)) return;
			__instance.m_prefabs.Add(AltarPrefab);
			Dictionary<int, GameObject> namedPrefabs = ZNetSceneNamedPrefabsField?.GetValue(__instance) as Dictionary<int, GameObject>;
			if (namedPrefabs != null) namedPrefabs[AltarPrefab.name.GetStableHashCode()] = AltarPrefab;
			Instance.Logger.LogInfo("[ValheimRaces] 'altar_racas' registrado no ZNetScene.");
		}
	}

	[HarmonyPatch(typeof(ObjectDB), "Awake")]
	private static class RegisterAltarPieceInHammerPatch
	{
		/// <summary>
		/// Runs after ObjectDB.Awake and does nothing until the ObjectDB holds a "Hammer" item. The
		/// recipe comes from the AltarRecipe config, or from "Wood:10,Stone:5" when that entry is
		/// null. The workbench is looked up through ZNetScene.instance. If the scene doesn't exist
		/// yet or has no piece_workbench, the crafting station is left null and a warning is
		/// logged.
		/// </summary>
		private static void Postfix(ObjectDB __instance)
		{
			if (Instance == null || AltarPrefab == null || __instance == null) return;
			Piece piece = AltarPrefab.GetComponent<Piece>();
			if (piece == null) return;
			if (__instance.GetItemPrefab("Hammer") == null) return;
			piece.m_resources = ParseAltarRecipe(__instance, AltarRecipe?.Value ?? "Wood:10,Stone:5");
			GameObject workbench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
			piece.m_craftingStation = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
			if (piece.m_craftingStation == null) Instance.Logger.LogWarning("[ValheimRaces] Não achei a Bancada de Trabalho ('piece_workbench') — Altar ficará sem estação exigida.");
			Piece workbenchPiece = workbench != null ? workbench.GetComponent<Piece>() : null;
			// Borrows the workbench's place effect when it has effect prefabs. Otherwise the altar
			// gets a new empty EffectList.
			if (workbenchPiece != null && workbenchPiece.m_placeEffect.m_effectPrefabs != null) piece.m_placeEffect = workbenchPiece.m_placeEffect;
			else piece.m_placeEffect = new EffectList();
			GameObject hammer = __instance.GetItemPrefab("Hammer");
			ItemDrop hammerDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
			// The piece table is reached through the Hammer's shared item data, and each hop is
			// null-checked. If it can't be found, the altar is registered in ZNetScene but doesn't
			// appear in the build menu.
			PieceTable table = hammerDrop != null ? hammerDrop.m_itemData?.m_shared?.m_buildPieces : null;
			if (table == null)
			{
				Instance.Logger.LogWarning("[ValheimRaces] Não achei a tabela de peças do Martelo — Altar não vai aparecer no menu de construção.");
			}
			else
			{
				// The Contains check keeps a repeated Awake from listing the altar twice.
				if (!table.m_pieces.Contains(AltarPrefab)) table.m_pieces.Add(AltarPrefab);
				Instance.Logger.LogInfo("[ValheimRaces] Peça 'Altar das Raças' registrada na tabela do Martelo.");
			}
		}
	}

	[HarmonyPatch(typeof(FejdStartup), "Awake")]
	private static class FejdStartupPrewarmPatch
	{
		/// <summary>
		/// Any exception while fetching the click clip is swallowed. A failure in the selector
		/// prewarm is logged as a warning, so neither one escapes into FejdStartup.Awake.
		/// </summary>
		private static void Postfix(FejdStartup __instance)
		{
			try
			{
				GetUiClickClip();
			}
			catch
			{
			}
			try
			{
				FejdRaceSelectorUI.Prewarm(__instance);
			}
			catch (Exception ex)
			{
				Instance?.Logger.LogWarning(string.Format("Falha ao pré-aquecer o seletor de raça do menu: {0}", ex));
			}
		}
	}

	[HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
	private static class FejdCharacterPreviewPatch
	{
		/// <summary>
		/// The two steps are in separate try blocks, so a failed race preview still lets the
		/// selector be shown or hidden. A null profile or one with an empty name counts as a new
		/// character, which shows the selector; any named profile hides it.
		/// </summary>
		private static void Postfix(FejdStartup __instance, PlayerProfile profile)
		{
			try
			{
				ApplyPreviewRace(__instance, profile);
			}
			catch (Exception ex)
			{
				Instance?.Logger.LogWarning(string.Format("Falha ao aplicar raça no preview do menu: {0}", ex));
			}
			try
			{
				bool isNewCharacter = string.IsNullOrEmpty(profile?.GetName());
				if (isNewCharacter) FejdRaceSelectorUI.EnsureVisible(__instance);
				else FejdRaceSelectorUI.Hide();
			}
			catch (Exception ex)
			{
				Instance?.Logger.LogWarning(string.Format("Falha ao mostrar/esconder o seletor de raça do menu: {0}", ex));
			}
		}
	}

	[HarmonyPatch(typeof(FejdStartup), "OnNewCharacterCancel")]
	private static class FejdCharacterCancelPatch
	{
		private static void Postfix()
		{
			// Cancelling character creation clears every preview-session field: the chosen race,
			// the typed name, the cached preview player, the stored original skin and hair, and
			// both forced flags. The next creation therefore starts without any earlier choice.
			_sessionSelectedPreviewRace = null;
			UserJustClickedRacePending = false;
			_typedNamePreview = null;
			_lastFullyAppliedRace = null;
			_lastAppliedIsFemale = false;
			_cachedPreviewPlayerInstance = null;
			_originalPreviewSkin = null;
			_originalPreviewHair = null;
			_previewSkinForced = false;
			_previewHairForced = false;
		}
	}

	[HarmonyPatch(typeof(VisEquipment), "SetSkinColor")]
	private static class ForcePreviewSkinColorPatch
	{
		/// <summary>
		/// Acts only on the cached preview player, and only while skin forcing is on and a preview
		/// race is chosen. __0 is the incoming skin color. It is replaced by the race hue blended
		/// with that color, passing the race's minimum and maximum skin brightness.
		/// </summary>
		private static void Prefix(VisEquipment __instance, ref Vector3 __0)
		{
			if (__instance == null || !_previewSkinForced || string.IsNullOrWhiteSpace(_sessionSelectedPreviewRace)) return;
			Player player = __instance.GetComponent<Player>();
			if (player == null || player != _cachedPreviewPlayerInstance) return;
			__0 = BlendRaceHueWithBrightness(GetRaceSkinColor(_sessionSelectedPreviewRace), __0, GetRaceMinSkinBrightness(_sessionSelectedPreviewRace), GetRaceMaxSkinBrightness(_sessionSelectedPreviewRace));
		}

		/// <summary>
		/// Recolors the "Ears" and "OrcEars" children after every skin change on the preview
		/// player, even when skin forcing is off. FixAccessoryMaterials runs first on each child
		/// and ApplyColor second.
		/// </summary>
		private static void Postfix(VisEquipment __instance)
		{
			if (__instance == null || string.IsNullOrWhiteSpace(_sessionSelectedPreviewRace)) return;
			Player player = __instance.GetComponent<Player>();
			if (player == null || player != _cachedPreviewPlayerInstance) return;
			Color earColor = ToColor(GetRaceEarColorForPreview(player, _sessionSelectedPreviewRace));
			Transform ears = player.transform.Find("Ears");
			if (ears != null)
			{
				Instance.FixAccessoryMaterials(ears, false);
				Instance.ApplyColor(ears, earColor);
			}
			Transform orcEars = player.transform.Find("OrcEars");
			if (orcEars != null)
			{
				Instance.FixAccessoryMaterials(orcEars, false);
				Instance.ApplyColor(orcEars, earColor);
			}
		}
	}

	[HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
	private static class MenuSitterLoadPlayerDataPatch
	{
		/// <summary>
		/// Handles only player objects whose name starts with MenuSitterPrefix, and skips headless
		/// runs. The race is looked up from the profile name and must be enabled. A devotion naming
		/// an unknown or disabled race is reset to "". The result is applied through a coroutine,
		/// and any exception is logged with its message only.
		/// </summary>
		private static void Postfix(PlayerProfile __instance, Player player)
		{
			try
			{
				if (Instance == null || __instance == null || player == null || IsHeadless()) return;
				if (!player.gameObject.name.StartsWith(MenuSitterPrefix, StringComparison.Ordinal)) return;
				string profileName = __instance.GetName();
				if (string.IsNullOrWhiteSpace(profileName)) return;
				string race = GetLastRaceGlobal(profileName);
				if (string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race)) return;
				string devotion = GetLastDevotionGlobal(profileName);
				RaceConfig devotionConfig;
				if (!string.IsNullOrWhiteSpace(devotion) && (!Races.TryGetValue(devotion, out devotionConfig) || !devotionConfig.Enabled.Value)) devotion = "";
				Instance.StartCoroutine(ApplyRaceToMenuSitterRoutine(player, race, devotion));
			}
			catch (Exception ex)
			{
				Instance?.Logger.LogWarning("Falha ao aplicar raça no boneco da fogueira: " + ex.Message);
			}
		}
	}

	[HarmonyPatch(typeof(Player), "OnSpawned")]
	private static class PlayerSpawnedPatch
	{
		/// <summary>
		/// For the local player, the saved race is restored before the version check is sent. For
		/// every spawned player, the locked state is copied to the ZDO and the race is applied with
		/// delays. The race status effect is refreshed only on non-headless instances.
		/// </summary>
		private static void Postfix(Player __instance)
		{
			if (__instance == null || Instance == null) return;
			if (__instance == Player.m_localPlayer)
			{
				Instance.RestoreLocalSavedRaceIfNeeded();
				SendVersionCheckToServer();
			}
			if (IsPlayerLocked(__instance)) SetZdoLocked(__instance, true);
			Instance.ApplyRaceWithDelays(__instance);
			if (!IsHeadless())
			{
				string race = GetRace(__instance);
				if (!string.IsNullOrWhiteSpace(race)) UpdateRaceStatusEffect(__instance, race);
			}
		}
	}

	[HarmonyPatch(typeof(Player), "OnDeath")]
	private static class PlayerDeathPatch
	{
		/// <summary>
		/// Removes the "JotunFreeze" attachment before the vanilla death logic runs. The postfix
		/// then reapplies the race and its status effect.
		/// </summary>
		private static void Prefix(Player __instance)
		{
			if (__instance == null || Instance == null || IsHeadless()) return;
			RemovePlayerAttachment(__instance, "JotunFreeze");
		}

		private static void Postfix(Player __instance)
		{
			if (__instance == null || Instance == null || IsHeadless()) return;
			Instance.ApplyRaceWithDelays(__instance);
			string race = GetRace(__instance);
			if (!string.IsNullOrWhiteSpace(race)) UpdateRaceStatusEffect(__instance, race);
		}
	}

	[HarmonyPatch(typeof(Player), "CreateDeathEffects")]
	private static class PlayerRagdollRacePatch
	{
		/// <summary>
		/// Writes the race into the ragdoll's ZDO under ZdoRagdollRaceKey, which RagdollAwakePatch
		/// reads back when a ragdoll wakes. If that write fails, it is logged and the visual is
		/// still applied to this ragdoll.
		/// </summary>
		private static void Postfix(Player __instance)
		{
			if (Instance == null || IsHeadless() || __instance == null) return;
			Ragdoll ragdoll = __instance.GetRagdoll();
			if (ragdoll == null) return;
			string race = GetRace(__instance);
			if (string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race)) return;
			try
			{
				ZNetView view = ragdoll.GetComponent<ZNetView>();
				if (view != null && view.GetZDO() != null) view.GetZDO().Set(ZdoRagdollRaceKey, race);
			}
			catch (Exception ex)
			{
				Instance.Logger.LogWarning("[ValheimRaces] Falha ao gravar raça no ZDO do ragdoll: " + ex.Message);
			}
			ApplyRaceVisualToRagdoll(ragdoll, race);
		}
	}

	[HarmonyPatch(typeof(Ragdoll), "Awake")]
	private static class RagdollAwakePatch
	{
		/// <summary>
		/// The "" default means a ragdoll with no stored race is left unchanged, and so is one
		/// whose race is now disabled.
		/// </summary>
		private static void Postfix(Ragdoll __instance)
		{
			if (Instance == null || IsHeadless() || __instance == null) return;
			try
			{
				ZNetView view = __instance.GetComponent<ZNetView>();
				if (view == null || view.GetZDO() == null) return;
				string race = view.GetZDO().GetString(ZdoRagdollRaceKey, "");
				if (string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race)) return;
				ApplyRaceVisualToRagdoll(__instance, race);
			}
			catch (Exception ex)
			{
				Instance.Logger.LogWarning("[ValheimRaces] Falha ao ler raça do ZDO do ragdoll: " + ex.Message);
			}
		}
	}

	[HarmonyPatch(typeof(ZNet), "Disconnect")]
	private static class ZNetDisconnectPatch
	{
		/// <summary>
		/// Passes the peer's uid on before the disconnect runs. Any exception is swallowed so the
		/// disconnect always continues.
		/// </summary>
		private static void Prefix(ZNetPeer peer)
		{
			if (peer == null) return;
			try
			{
				OnPeerDisconnected(peer.m_uid);
			}
			catch
			{
			}
		}
	}

	[HarmonyPatch(typeof(ZNet), "Shutdown")]
	private static class ZNetShutdownPatch
	{
		/// <summary>
		/// Clears the per-session race, skin, head, admin and view caches, the cached save and
		/// server identifiers, and the RPC registration flag together with its instance. The
		/// plugin's last broadcast race and its restoring flag are also reset.
		/// </summary>
		private static void Prefix()
		{
			NetworkRaces.Clear();
			LastAppliedRace.Clear();
			OriginalSkinColors.Clear();
			LastSkinRefreshRequest.Clear();
			KnownAdmins.Clear();
			HeadCache.Clear();
			HeadCacheRace.Clear();
			ApplyRaceCoroutineGeneration.Clear();
			ZNetViewCache.Clear();
			_cachedSavePrefix = null;
			_cachedZNetInstance = null;
			_cachedCharacterId = 0L;
			_cachedServerKey = null;
			RpcRegistered = false;
			RegisteredRpcInstance = null;
			if (Instance != null)
			{
				Instance.lastBroadcastRace = null;
				Instance.isRestoringLocalRace = false;
			}
		}
	}

	[HarmonyPatch(typeof(VisEquipment), "SetHelmetItem")]
	private static class HelmetScaleOnEquipPatch
	{
		/// <summary>
		/// Players with no race, or with a disabled one, get HumanScale for the helmet. Everyone
		/// else gets the race's final scale.
		/// </summary>
		private static void Postfix(VisEquipment __instance)
		{
			if (__instance == null || IsHeadless()) return;
			Player player = __instance.GetComponent<Player>();
			if (player == null) return;
			string race = GetRace(player);
			Vector3 scale = (!string.IsNullOrWhiteSpace(race) && IsRaceEnabled(race)) ? GetFinalScale(player, race) : HumanScale;
			ScaleCurrentHelmetForRace(player, scale);
		}
	}

	[HarmonyPatch(typeof(VisEquipment), "SetHairColor")]
	private static class ForceRaceHairColorPatch
	{
		/// <summary>
		/// Skipped while IsApplyingRace is set and for players without a ZNetView. For races that
		/// force hair, the requested color (__0) is replaced with the race hair color.
		/// </summary>
		private static void Prefix(VisEquipment __instance, ref Vector3 __0)
		{
			if (__instance == null || IsApplyingRace) return;
			Player player = __instance.GetComponent<Player>();
			if (player == null) return;
			if (player.GetComponent<ZNetView>() == null) return;
			string race = GetRace(player);
			if (!RaceUsesForcedHair(race)) return;
			__0 = GetRaceHairColor(race);
		}
	}

	[HarmonyPatch(typeof(VisEquipment), "SetSkinColor")]
	private static class PreventForcedRaceSkinOverridePatch
	{
		/// <summary>
		/// Returning true lets vanilla SetSkinColor run. For forced-skin races, the requested color
		/// is cached first, the plugin's forced skin is applied, and false is returned so the
		/// vanilla call is skipped.
		/// </summary>
		private static bool Prefix(VisEquipment __instance, Vector3 __0)
		{
			if (__instance == null || IsApplyingRace) return true;
			Player player = __instance.GetComponent<Player>();
			if (player == null) return true;
			if (player.GetComponent<ZNetView>() == null) return true;
			string race = GetRace(player);
			if (!RaceUsesForcedSkin(race)) return true;
			CacheOriginalSkinValue(player, __0);
			if (Instance != null) Instance.ForceSkinAfterVanilla(player, race);
			return false;
		}
	}

	[HarmonyPatch]
	private static class VisEquipmentOnlineRefreshPatch
	{
		/// <summary>
		/// Yields only the method names that AccessTools resolves on VisEquipment, so a name it
		/// can't find is skipped rather than breaking the patch.
		/// </summary>
		private static IEnumerable<MethodBase> TargetMethods()
		{
			string[] names = new string[] { "UpdateEquipmentVisuals", "UpdateVisuals", "SetChestItem", "SetLegItem", "SetHelmetItem", "SetShoulderItem", "SetUtilityItem", "SetLeftItem", "SetRightItem" };
			foreach (string name in names)
			{
				MethodInfo method = AccessTools.Method(typeof(VisEquipment), name);
				if (method != null) yield return method;
			}
		}

		private static void Postfix(VisEquipment __instance)
		{
			if (__instance == null || Instance == null || IsApplyingRace || IsHeadless()) return;
			// After any of these equipment updates, the race skin is forced again unless a race
			// application is already in progress or the instance is headless.
			Instance.ForceSkinAfterVanilla(__instance);
		}
	}

	[HarmonyPatch]
	private static class PlayerOnlineRefreshPatch
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			// Same pattern as on VisEquipment: unresolved Player method names are left out.
			string[] names = new string[] { "UpdateEquipment", "OnInventoryChanged" };
			foreach (string name in names)
			{
				MethodInfo method = AccessTools.Method(typeof(Player), name);
				if (method != null) yield return method;
			}
		}

		private static void Postfix(Player __instance)
		{
			if (__instance == null || Instance == null || IsApplyingRace || IsHeadless()) return;
			Instance.RequestOnlineVisualRefresh(__instance);
		}
	}

	[HarmonyPatch(typeof(Character), "SetVisible")]
	private static class CharacterSetVisiblePatch
	{
		/// <summary>
		/// Only the switch to visible matters. It reapplies the race scale and requests a visual
		/// refresh for enabled races.
		/// </summary>
		private static void Postfix(Character __instance, bool visible)
		{
			if (!visible || __instance == null || Instance == null || IsHeadless()) return;
			Player player = __instance as Player;
			if (player == null) return;
			string race = GetRace(player);
			if (string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race)) return;
			ApplyScale(player, GetFinalScale(player, race));
			Instance.RequestOnlineVisualRefresh(player);
		}
	}

	[HarmonyPatch(typeof(Chat), "InputText")]
	private static class ChatPatch
	{
		/// <summary>
		/// Filled in on first use from the runtime type of the input object, looking for a public
		/// instance "text" property, and reused for every later call.
		/// </summary>
		private static PropertyInfo _textProp;

		private static readonly FieldInfo InputField = AccessTools.Field(typeof(Chat), "m_input");

		/// <summary>
		/// Reads and trims the chat input through reflection, and any failure lets vanilla
		/// InputText run. When the text is a race code, the local player is transformed, the input
		/// is cleared if it can be written, and false is returned so the text isn't handled by
		/// InputText.
		/// </summary>
		private static bool Prefix(Chat __instance)
		{
			if (__instance == null || InputField == null) return true;
			object input = InputField.GetValue(__instance);
			if (input == null) return true;
			if (_textProp == null) _textProp = input.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
			if (_textProp == null) return true;
			string text;
			try
			{
				text = (_textProp.GetValue(input) as string)?.Trim() ?? "";
			}
			catch
			{
				return true;
			}
			string race = GetRaceFromSecretCode(text);
			if (race == null) return true;
			TransformLocalPlayerToRace(race);
			try
			{
				if (_textProp.CanWrite) _textProp.SetValue(input, "");
			}
			catch
			{
			}
			return false;
		}
	}

	[HarmonyPatch(typeof(Character), "UpdateLayer")]
	private static class FixNullColliderInUpdateLayerPatch
	{
		private static readonly FieldInfo ColliderField = AccessTools.Field(typeof(Character), "m_collider");

		/// <summary>
		/// A non-null m_collider passes straight through. A null one is filled from the object's
		/// own Collider before UpdateLayer runs. If there is no Collider at all, false is returned
		/// and UpdateLayer is skipped.
		/// </summary>
		private static bool Prefix(Character __instance)
		{
			if (ColliderField == null || __instance == null) return true;
			UnityEngine.Object current = ColliderField.GetValue(__instance) as UnityEngine.Object;
			if (current != null) return true;
			Collider collider = __instance.GetComponent<Collider>();
			if (collider != null)
			{
				ColliderField.SetValue(__instance, collider);
				return true;
			}
			return false;
		}
	}

	[HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Character) })]
	private static class RaceCrouchStealthSensePatch
	{
		// Can only turn a positive result into false, and only for a crouch-stealthed target. The
		// see and hear patches below apply the same rule.
		private static void Postfix(Character target, ref bool __result)
		{
			if (!__result) return;
			if (!IsCrouchStealthed(target)) return;
			__result = false;
		}
	}

	[HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new Type[] { typeof(Character) })]
	private static class RaceCrouchStealthSeePatch
	{
		private static void Postfix(Character target, ref bool __result)
		{
			if (!__result) return;
			if (!IsCrouchStealthed(target)) return;
			__result = false;
		}
	}

	[HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Character) })]
	private static class RaceCrouchStealthHearPatch
	{
		private static void Postfix(Character target, ref bool __result)
		{
			if (!__result) return;
			if (!IsCrouchStealthed(target)) return;
			__result = false;
		}
	}

	[HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
	private static class RaceIronStanceOnBlockPatch
	{
		// Acts only on a successful block by a player whose race has Iron Stance, with racial
		// abilities enabled globally and for that race. The reduction is clamped to 0–1, so 0.3
		// scales every damage type by 0.7. Push force is zeroed even when the reduction is 0.
		private static void Postfix(Humanoid __instance, HitData hit, bool __result)
		{
			if (!__result) return;
			Player player = __instance as Player;
			RaceConfig config;
			if (player == null || !RacialAbilitiesEnabled.Value || !TryGetRaceConfig(player, out config) || !config.UseRacialAbility.Value || !config.IronStanceEnabled) return;
			float reduction = Mathf.Clamp01(config.IronStanceExtraDamageReduction);
			if (reduction > 0f) ScaleAllDamageTypes(ref hit.m_damage, 1f - reduction);
			hit.m_pushForce = 0f;
		}
	}

	[HarmonyPatch(typeof(Character), "UpdateGroundContact")]
	private static class RaceTremorPatch
	{
		/// <summary>
		/// Airborne time and the last ground state are tracked per visual key. Missing entries read
		/// as false and 0. While airborne, dt is added to the air time. On the first grounded frame
		/// after being airborne, a tremor fires if the air time is at least TremorMinAirTime. For
		/// example, with a minimum of 1.0 and 60 airborne frames of 0.02, the air time reaches 1.2
		/// and the landing triggers. The air time then resets to 0.
		/// </summary>
		private static void Postfix(Character __instance, float dt)
		{
			Player player = __instance as Player;
			RaceConfig config;
			if (player == null || !RacialAbilitiesEnabled.Value || !TryGetRaceConfig(player, out config) || !config.UseRacialAbility.Value || !config.TremorEnabled) return;
			string key = GetVisualKey(player);
			if (string.IsNullOrWhiteSpace(key)) return;
			bool onGround = player.IsOnGround();
			bool wasOnGround;
			TremorWasOnGround.TryGetValue(key, out wasOnGround);
			float airTime;
			TremorAirTime.TryGetValue(key, out airTime);
			if (!onGround)
			{
				TremorAirTime[key] = airTime + dt;
				TremorWasOnGround[key] = false;
			}
			else
			{
				if (!wasOnGround && airTime >= config.TremorMinAirTime) DoTremor(player, config);
				TremorAirTime[key] = 0f;
				TremorWasOnGround[key] = true;
			}
		}
	}
}
