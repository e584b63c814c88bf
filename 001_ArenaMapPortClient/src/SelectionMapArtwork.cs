/*
 * Shows bundled region artwork on the matchmaker location screen when the ArenaMode plugin says
 * the raid settings are an Arena selection. Install gets that plugin's IsSelectedFor as a delegate
 * through reflection, then patches ShowInternal and Close. Show checks that the native image is
 * the one it expects, loads the PNG once through EnsureArtwork, and records the image and its
 * original sprite. Restore uses that record to put the original sprite back. Dispose restores the
 * image and frees the texture and sprite. Any failure leaves the native map in place and logs one
 * warning.
 */
namespace ArenaMapPort.Client
{
	using System;
	using System.IO;
	using System.Reflection;
	using BepInEx;
	using BepInEx.Bootstrap;
	using EFT;
	using EFT.UI.Matchmaker;
	using HarmonyLib;
	using UnityEngine;
	using UnityEngine.UI;

	static class SelectionMapArtwork
	{
		const string Tag = "[SelectionMap]";
		static Image _image;
		static Sprite _original;
		static Sprite _sprite;
		static Texture2D _texture;
		static bool _loadAttempted;
		static bool _warned;
		static Func<RaidSettings, bool> _isArenaSelection;

		internal static void Install(Harmony harmony)
		{
			// Patch only when the owning Arena plugin is present and exposes its
			// menu-selection method.
			if (!Chainloader.PluginInfos.TryGetValue("com.vallerel.ArenaMode", out var info))
				return;

			try
			{
				var selectionType = info.Instance.GetType().Assembly.GetType("ArenaMode.Session.ArenaMenuSelection");
				var selection = selectionType == null
					? null
					: AccessTools.DeclaredMethod(selectionType, "IsSelectedFor", new[] { typeof(RaidSettings) });
				// The delegate cast needs a static bool method taking RaidSettings, so any other
				// shape throws here, before any patch is applied.
				if (selection == null || !selection.IsStatic || selection.ReturnType != typeof(bool))
					throw new MissingMethodException("ArenaMode menu selection IsSelectedFor(RaidSettings)");
				_isArenaSelection = (Func<RaidSettings, bool>)Delegate.CreateDelegate(typeof(Func<RaidSettings, bool>), selection);

				var show = AccessTools.DeclaredMethod(typeof(MatchMakerSelectionLocationScreen), "ShowInternal");
				var close = AccessTools.DeclaredMethod(typeof(MatchMakerSelectionLocationScreen), "Close");
				if (show == null || close == null)
					throw new MissingMethodException("Location selection ShowInternal/Close");
				// Restore runs before ShowInternal so a reopened screen starts from the native
				// sprite, and a non-Arena selection then keeps it.
				harmony.Patch(show,
					prefix: new HarmonyMethod(typeof(SelectionMapArtwork), nameof(Restore)),
					postfix: new HarmonyMethod(typeof(SelectionMapArtwork), nameof(Show)));
				harmony.Patch(close, prefix: new HarmonyMethod(typeof(SelectionMapArtwork), nameof(Restore)));
			}
			catch (Exception e) { Warn(e); }
		}

		static void Show(MatchMakerSelectionLocationScreen __instance, RaidSettings raidSettings)
		{
			try
			{
				// "!= true" also covers a null delegate.
				if (_isArenaSelection?.Invoke(raidSettings) != true)
					return;
				var image = __instance._locationButtonsContainer?.parent?.GetComponent<Image>();
				var native = image == null ? null : image.sprite;
				// The overrideSprite check confirms that no other override is active before ours
				// is applied.
				if (native == null || native.name != "region_map_external"
					|| native.rect.width != 800f || native.rect.height != 800f
					|| image.overrideSprite != native)
					throw new InvalidOperationException("Unrecognized location-map image; keeping its original artwork");
				if (!EnsureArtwork())
					return;

				// The image and sprite are recorded before the swap so Restore can undo it if the
				// check below throws.
				_image = image;
				_original = native;
				image.sprite = _sprite;
				// overrideSprite differing from the sprite just set means another override wins,
				// and the catch reverts the swap.
				if (image.overrideSprite != _sprite)
					throw new InvalidOperationException("Another UI override controls the location-map sprite");
				Plugin.Log.LogDebug($"{Tag} Arena region artwork active; native anchors and paths preserved.");
			}
			catch (Exception e) { Restore(); Warn(e); }
		}

		// Loaded once, on the first Arena selection. A bad PNG leaves the native map untouched.
		static bool EnsureArtwork()
		{
			if (_sprite != null)
				return true;
			// A failed load is not retried until Dispose clears this flag.
			if (_loadAttempted)
				return false;
			_loadAttempted = true;

			try
			{
				var root = Path.GetDirectoryName(typeof(SelectionMapArtwork).Assembly.Location);
				var path = Path.Combine(root, "map-selection", "region-map.png");
				_texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ArenaMapPort_RegionMapTexture" };
				_texture.filterMode = FilterMode.Bilinear;
				_texture.wrapMode = TextureWrapMode.Clamp;
				// LoadImage resizes the 2x2 texture to the PNG's size, and the true argument frees
				// the CPU-side copy.
				if (!ImageConversion.LoadImage(_texture, File.ReadAllBytes(path), true)
					|| _texture.width != 1080
					|| _texture.height != 1080)
					throw new InvalidDataException("Unsupported region-map.png dimensions or encoding");

				// With the origin at the bottom-left, x 140..940 and y 280..1080 take the top 800
				// rows of the 1080 image, centred across: (1080 - 800) / 2 = 140.
				_sprite = Sprite.Create(
					_texture, new Rect(140f, 280f, 800f, 800f),
					new Vector2(0.5f, 0.5f), 100f);
				_sprite.name = "ArenaMapPort_RegionMap";
				return true;
			}
			catch (Exception e)
			{
				if (_texture != null) UnityEngine.Object.Destroy(_texture);
				_texture = null;
				Warn(e);
				return false;
			}
		}

		static void Restore()
		{
			// Only our sprite is reverted; any sprite something else set since then is left as it
			// is.
			if (_image != null && _image.sprite == _sprite)
				_image.sprite = _original;
			_image = null;
			_original = null;
		}

		internal static void Dispose()
		{
			Restore();
			if (_sprite != null) UnityEngine.Object.Destroy(_sprite);
			if (_texture != null) UnityEngine.Object.Destroy(_texture);
			_sprite = null;
			_texture = null;
			_loadAttempted = false;
			_isArenaSelection = null;
		}

		static void Warn(Exception e)
		{
			// The warning is logged only once, and Dispose does not reset this flag.
			if (_warned) return;
			_warned = true;
			Plugin.Log.LogWarning($"{Tag} Arena selection artwork unavailable; using the original map: {e.Message}");
		}
	}
}
