using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanroRex.Cards;

/// <summary>
/// Shared pill for cards that reskin the held gun into something else. The
/// silhouette is a custom sprite placed where the gun is aimed; the real gun
/// keeps firing from its own render, hidden so only the thing shows.
/// </summary>
public abstract class GunSkin : MonoBehaviour
{
    private Player _player;

    [HideWhenVanished] private SpriteRenderer _sprite;
    private readonly List<Renderer> _gunSprites = new List<Renderer>();
    private readonly List<Canvas> _gunCanvases = new List<Canvas>();
    private bool _gunHidden;

    protected abstract string SpriteName { get; }
    protected abstract float Length { get; }
    protected abstract float Forward { get; }

    /// <summary>When true, the skin sprite and its extras are hidden.</summary>
    protected virtual bool Yields => false;

    protected virtual void BuildExtras(SpriteRenderer main) { }
    protected virtual void PlaceExtras(Vector2 aim, Quaternion rotation, bool left) { }
    protected virtual void ShowExtras(bool show) { }
    protected virtual bool HideAmmoDisplay => false;

    protected Gun Gun { get; private set; }

    private void Start()
    {
        _player = GetComponent<Player>();
        Gun = _player.data.weaponHandler.gun;
        Renderer firstGunSprite = null;
        foreach (var child in Gun.transform.root.GetComponentsInChildren<Renderer>(true))
            if (!child.transform.IsChildOf(transform))
        {
            // the first sprite renderer is the anchor the skin is ordered against
            if (firstGunSprite == null && child is SpriteRenderer) firstGunSprite = child;
            _gunSprites.Add(child);
        }
        foreach (var canvas in Gun.transform.root.GetComponentsInChildren<Canvas>(true))
            if (!canvas.transform.IsChildOf(transform)) _gunCanvases.Add(canvas);

        var sprite = CardArt.Sprite(SpriteName);
        _sprite = Sprites.Create(GetType().Name, sprite, Gun.transform.position,
            1f, Color.white, firstGunSprite != null ? firstGunSprite.sortingOrder + 1 : 20);
        // Borrow the gun sprite's sorting layer as well as its order.
        if (firstGunSprite != null) _sprite.sortingLayerID = firstGunSprite.sortingLayerID;
        // parented so it swings with recoil; scale-compensated back to world size
        _sprite.transform.SetParent(Gun.transform, true);
        // Example: Length 2, sprite width 0.5, gun lossyScale 0.5 gives local scale 4 / 0.5 = 8,
        // which is 2 world units. The 0.01 floor avoids dividing by zero.
        _sprite.transform.localScale = Vector3.one * (sprite != null ? Length / sprite.bounds.size.x : 1f)
            / Mathf.Max(0.01f, Gun.transform.lossyScale.x);
        BuildExtras(_sprite);
    }

    protected virtual void OnDestroy()
    {
        // Gives back the gun render and the ammo display whenever the skin goes away.
        ShowGun(true);
        ShowAmmo(true);
        if (_sprite != null) Destroy(_sprite.gameObject);
    }

    private void ShowAmmo(bool show)
    {
        foreach (var canvas in _gunCanvases)
            if (canvas != null) canvas.enabled = show;
    }

    /// <summary>Skips renderers that have been destroyed since Start.</summary>
    private void ShowGun(bool show)
    {
        foreach (var gunSprite in _gunSprites)
            if (gunSprite != null) gunSprite.enabled = show;
    }

    private void LateUpdate()
    {
        if (Gun == null || _sprite == null) return;
        // Stand down when a Ninja holds the gun, or when the card yields.
        if (Ninja.Of(Gun) != null || Yields)
        {
            _sprite.gameObject.SetActive(false);
            ShowExtras(false);
            if (_gunHidden)
            {
                ShowGun(true);
                ShowAmmo(true);
                _gunHidden = false;
            }
            return;
        }
        _sprite.gameObject.SetActive(true);
        ShowExtras(true);
        // hide only while the sprite is up, so a card that stops mediating
        // (switching modes) doesn't strand the gun invisible
        ShowGun(false);
        if (HideAmmoDisplay) ShowAmmo(false);
        _gunHidden = true;

        // Falls back to aiming right when there is no shoot position or its forward vector is near
        // zero.
        var aim = Gun.shootPosition != null ? (Vector2)Gun.shootPosition.forward : Vector2.right;
        aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
        // Forward is a fraction of Length measured from the gun along the aim.
        _sprite.transform.position = Gun.transform.position + (Vector3)(aim * Length * Forward);
        var rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg);
        var left = aim.x < 0f;
        // Flipping 180° about X keeps the sprite upright when aiming left.
        _sprite.transform.rotation = left ? rotation * Quaternion.Euler(180f, 0f, 0f) : rotation;
        PlaceExtras(aim, _sprite.transform.rotation, left);
    }
}
