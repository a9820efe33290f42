using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using Photon.Pun;
using TeltelinHazards.MapObjects;
using LanroRex.Effects;

namespace LanroRex.Cards
{
	// Tap fire to shoot normally. Hold fire: charge (1.5 s), then release to fire a beam of energy -- the player is
	// rooted in place (can't move or jump) while charging and while the beam lasts.
	public class Kamehameha : ChaosCard
	{
		public static CardInfo Card;

		// Blue while charging, gold once the charge is ready and for the beam's glow.
		public static readonly Color Blue = new Color(0.35f, 0.75f, 1f);
		public static readonly Color Gold = new Color(1f, 0.85f, 0.35f);

		// A tap is one normal shot; anything held long enough is the beam, judged on the owner's client.
		public const float RootAfter = 0.2f;       // a held fire press only roots (and telegraphs) the player after this long
		public const float ChargeTime = 1.5f;      // held this long, the cannon fires
		public const float BeamDamage = 10f;
		public const float BeamTime = 1.5f;
		public const float BeamWidth = 2.4f;       // world units
		public const float Reach = 120f;           // world units
		public const float AllStats = 0.88f;       // +88% to everything per copy of the card
		public const float PushPerSecond = 2500f;  // force per second of beam contact, dealt in 0.1 s ticks
		public const float ObjectSpeed = 90f;      // speed along the beam given to dynamic objects

		protected override string GetTitle() => "Kamehameha";
		protected override string GetDescription() => "Hold 1.5s (rooted) to fire a KAMEHAMEHA through everything. Taps shoot normally.";
		protected override GameObject GetCardArt() => CardArt.Template<Art.KamehamehaArt>("Kamehameha art");
		protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Legendary", CardInfo.Rarity.Rare);
		protected override CardThemeColor.CardThemeColorType GetTheme() => ChaosCard.GoldTheme;
		protected override CardInfoStat[] CardStats() => new[] { ChaosCard.Stat("All stats", "+88%", true) };

		public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
			Gravity gravity, Block block, CharacterStatModifiers characterStats)
		{
			// GetOrAddComponent keeps one mono however many copies are held.
			player.gameObject.GetOrAddComponent<KamehamehaMono>();
			// In the sandbox the bonus is applied straight away.
			if (TestTools.InSandbox) LanroRex.Instance.ExecuteAfterFrames(2, () => ApplyBonus(player));
		}

		public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health,
			Gravity gravity, Block block, CharacterStatModifiers characterStats)
		{
			// The last copy takes the mono and the bonus with it.
			if (ChaosCard.Count(player, Card) <= 1)
			{
				Object.Destroy(player.GetComponent<KamehamehaMono>());
				Object.Destroy(player.GetComponent<KamehamehaBonus>());
			}
		}

		// The bonus is re-applied half a second into each round.
		internal static IEnumerator OnRoundStart(IGameModeHandler gm)
		{
			// Every holder's bonus is recomputed from the current copy count.
			LanroRex.Instance.ExecuteAfterSeconds(0.5f, () => { foreach (Player p in PlayerManager.instance.players) if (ChaosCard.Count(p, Card) > 0) ApplyBonus(p); });
			yield break;
		}

		private static void ApplyBonus(Player player)
		{
			KamehamehaBonus old = player.GetComponent<KamehamehaBonus>();
			if (old != null)
			{
				old.Revert();
				Object.Destroy(old);
			}
			// The bonus scales with copies: two copies give +176%. The old one is reverted first
			// so rounds don't stack it.
			StrengthInNumbers.AllStats<KamehamehaBonus>(player, AllStats * ChaosCard.Count(player, Card));
		}

		// Ninja holders keep a normal trigger.
		internal static KamehamehaMono Of(Player player) =>
			player != null && ChaosCard.Count(player, Ninja.Card) == 0 ? player.GetComponent<KamehamehaMono>() : null;

		// Finds the cannon through the gun's owner.
		internal static KamehamehaMono Of(Gun gun) => gun != null ? Of(gun.player) : null;
	}

	// Marks the card's stat bonus so it can be found and reverted.
	public class KamehamehaBonus : RoundBonus {}

	// Real PhotonViews can't be added at runtime, so the owner's charge and fire go out as RPCs to everyone.
	public class KamehamehaMono : MonoBehaviour
	{
		private Player _player;
		private bool _holding;           // local fire button is down
		private bool _sentCharge;        // the RPC_Charge(start) for this press has gone out
		private float _hold;             // seconds held so far
		private float _firingUntil;      // local: don't roll out a second cannon's worth of energy

		private bool _charging;          // replicated: the charge-up telegraph
		private float _chargeStart;      // Time.time the ball started growing
		private float _rootedUntil;      // failsafe end of the root

		public bool Rooted { get; private set; }

		private void Start() => _player = GetComponent<Player>();
		private void OnDestroy() => StopCharge();

		// ------------------------------------------------------------------ input (WeaponHandler.Attack prefix)

		internal void HandleInput(Gun gun)
		{
			if (_player == null) _player = GetComponent<Player>();
			CharacterData data = _player.data;
			if (!data.view.IsMine) return; // only the owner reads the trigger

			// During the beam window the input is cancelled, so a second beam can't be charged on
			// top of the first.
			if (data.dead || data.isSilenced || Time.time < _firingUntil)
			{
				Cancel();
				return;
			}

			bool pressed = data.input.shootIsPressed;
			if (!_holding)
			{
				// A fresh press while not reloading starts a hold.
				if (pressed && data.input.shootWasPressed && !gun.isReloading) { _holding = true; _hold = 0f; }
				return;
			}

			if (pressed)
			{
				_hold += Time.deltaTime;
				// The charge RPC goes out once per press, and only after RootAfter, so taps
				// shorter than 0.2 s never root or telegraph.
				if (!_sentCharge && _hold >= Kamehameha.RootAfter)
				{
					_sentCharge = true;
					NetworkingManager.RPC(typeof(KamehamehaMono), nameof(RPCA_Charge), _player.playerID, true);
				}
				return;
			}

			_holding = false;
			// Released early, the press still becomes one normal shot, even if the telegraph was
			// already showing.
			if (_hold < Kamehameha.ChargeTime)
			{
				if (_sentCharge) NetworkingManager.RPC(typeof(KamehamehaMono), nameof(RPCA_Charge), _player.playerID, false);
				_sentCharge = false;
				gun.Attack(0f);
				return;
			}

			_sentCharge = false;
			// Start and direction are worked out on the owner and sent, so every client draws and
			// tests the same beam.
			Vector2 dir = BeamAim(gun);
			Vector2 start = (Vector2)_player.transform.position + dir * 0.8f;
			float dps = PlayerDps.Estimate(_player);
			// Set locally only; the other clients learn of the beam through RPCA_Fire.
			_firingUntil = Time.time + Kamehameha.BeamTime;
			NetworkingManager.RPC(typeof(KamehamehaMono), nameof(RPCA_Fire), _player.playerID, start, dir, Kamehameha.Reach, dps);
		}

		// Ends the hold; if the charge already went out, everyone stands down.
		private void Cancel()
		{
			if (_sentCharge) NetworkingManager.RPC(typeof(KamehamehaMono), nameof(RPCA_Charge), _player.playerID, false);
			_holding = false;
			_sentCharge = false;
		}

		// Aims along the input, nudged down a little for slow projectiles.
		private Vector2 BeamAim(Gun gun)
		{
			Vector2 aim = _player.data.input.aimDirection;
			if (aim.sqrMagnitude < 0.01f) return Vector2.right;
			// The downward nudge shrinks with projectile speed: speed 1 lowers the aim by 0.13,
			// speed 100 by 0.0013.
			aim -= Vector2.up * 0.13f / Mathf.Clamp(gun.projectileSpeed, 1f, 100f);
			// A near-zero vector can't be normalized, so it falls back to facing right.
			return aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
		}

		// ------------------------------------------------------------------ network

		private static KamehamehaMono Find(int playerId)
		{
			Player p = PlayerManager.instance.players.Find(p => p.playerID == playerId);
			return p != null ? p.GetComponent<KamehamehaMono>() : null;
		}

		[UnboundRPC]
		private static void RPCA_Charge(int playerId, bool start)
		{
			KamehamehaMono mono = Find(playerId);
			if (mono == null) return;
			if (start) mono.StartCharge();
			else
			{
				mono.StopCharge();
				mono.Rooted = false;
			}
		}

		// Everyone runs the beam; each client hurts its own players and the host moves map objects.
		[UnboundRPC]
		private static void RPCA_Fire(int playerId, Vector2 start, Vector2 dir, float length, float dps)
		{
			KamehamehaMono mono = Find(playerId);
			if (mono == null) return;
			// The charge ball gives way to the beam, but the player stays rooted.
			mono.StopCharge();
			mono.Rooted = true;
			mono.EmptyMagazine();

			float beamTime = Kamehameha.BeamTime;
			// The deadline is 2 s after firing: 1.5 s of beam plus 0.5 s of slack.
			mono._rootedUntil = Time.time + beamTime + 0.5f; // failsafe in case the beam's callback never runs
			// The total is ten times the owner's estimated dps, spread over the beam's ticks.
			float damage = dps * Kamehameha.BeamDamage;
			LanroRex.Log.LogInfo($"Kamehameha: player {playerId} fires, {damage:F0} damage over {beamTime}s");
			new GameObject("Kamehameha beam").AddComponent<KamehamehaBeam>().Init(mono._player, start, dir, length, damage, beamTime,
				() => { if (mono != null) mono.Rooted = false; });
			Sounds.Play(Sounds.KameBeam, start, 0.85f, 1f);
			LanroRex.Instance.StartCoroutine(mono.Shout("HAAAAAAAAAA!!!", Kamehameha.Gold, beamTime));
			// A failure here is only logged, so the RPC handler itself doesn't throw.
			try
			{
				GamefeelManager.GameFeel(dir * 25f);
			}
			catch (System.Exception e) { LanroRex.Log.LogWarning($"Screen shake failed: {e.Message}"); }
		}

		// Leaves a single round and shoots it off, so the gun goes into its reload.
		private void EmptyMagazine()
		{
			GunAmmo gunAmmo = _player.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>();
			if (gunAmmo != null)
			{
				CurrentAmmo(gunAmmo) = 1;
				gunAmmo.Shoot(null);
			}
		}

		// ------------------------------------------------------------------ visuals

		private void StartCharge()
		{
			// Clears any earlier ball, shout and sound so a repeated start doesn't leave them
			// behind.
			StopCharge();
			_charging = true;
			Rooted = true;
			_chargeStart = Time.time - Kamehameha.RootAfter; // the press already held RootAfter of it before the telegraph showed
			_ball = Sprites.Create("Kamehameha ball", CardArt.Sprite("orb"), transform.position, 1f, Kamehameha.Blue, 61);
			_shout = WorldText.Create("Kamehameha shout", "KA", transform.position, Kamehameha.Blue, 0.07f, 101, TextAnchor.MiddleCenter);
			_chargeSound = Sounds.Play(Sounds.KameCharge, transform.position, 1f, 0.8f);
		}

		private void StopCharge()
		{
			_charging = false;
			if (_ball != null) Object.Destroy(_ball.gameObject);
			if (_shout != null) Object.Destroy(_shout.gameObject);
			if (_chargeSound != null) Object.Destroy(_chargeSound.gameObject);
		}

		[HideWhenVanished] private SpriteRenderer _ball;
		private TextMesh _shout;
		private AudioSource _chargeSound;

		private void Update()
		{
			if (_player == null) return;
			// Backstops: death ends the charge and the root, and the root expires on its own deadline.
			if ((_player.data.dead && (_charging || Rooted)) || (Rooted && !_charging && Time.time > _rootedUntil)) { StopCharge(); Rooted = false; }
			if (!_charging || _ball == null) return;

			float grow = Time.time - _chargeStart;
			Vector2 aim = _player.data.aimDirection.sqrMagnitude > 0.01f ? (Vector2)_player.data.aimDirection.normalized : Vector2.right;
			// Shout stages: "KA" until 0.45 s, "KA-ME" until 0.825 s, "KA-ME-HA" until 1.2 s,
			// ready at 1.5 s.
			float frac = Mathf.Clamp01(grow / Kamehameha.ChargeTime);
			bool ready = grow >= Kamehameha.ChargeTime;

			// Radius grows from 0.3 to 1.8 with an 8% pulse on top.
			float radius = Mathf.Lerp(0.3f, 1.8f, frac) * (1f + 0.08f * Mathf.Sin(grow * 30f));
			float spriteWidth = _ball.sprite != null ? _ball.sprite.bounds.size.x : 1f;
			_ball.transform.position = (Vector2)transform.position + aim * (0.6f + radius * 0.4f);
			_ball.transform.localScale = Vector3.one * radius / spriteWidth;
			_ball.color = ready ? Kamehameha.Gold : Kamehameha.Blue;
			_shout.text = frac < 0.3f ? "KA" : frac < 0.55f ? "KA-ME" : frac < 0.8f ? "KA-ME-HA" : (ready ? "KA-ME-HA-ME!!" : "KA-ME-HA-ME");
			_shout.color = ready ? Kamehameha.Gold : Kamehameha.Blue;
			_shout.transform.position = transform.position + Vector3.up * 2.8f;
			if (ready) _shout.transform.position += (Vector3)(Random.insideUnitCircle * 0.06f);
		}

		// Owner-side: while rooted, sideways motion and any upward speed are cancelled.
		private void FixedUpdate()
		{
			if (!Rooted || _player == null || !_player.data.view.IsMine) return;
			Vector2 v = Velocity(_player.data.playerVel);
			// Falling speed is kept, so a player rooted in the air still drops.
			Velocity(_player.data.playerVel) = new Vector2(0f, Mathf.Min(v.y, 0f));
		}

		// A shaking shout above the player that fades out at the end.
		private IEnumerator Shout(string text, Color color, float time)
		{
			TextMesh shout = WorldText.Create("Kamehameha shout", text, transform.position, color, 0.08f, 101, TextAnchor.MiddleCenter);
			// The alpha stays at 1 until the last 0.3 s, then fades to 0; the loop ends early if
			// the text is destroyed.
			for (float t = 0f; t < time + 0.3f && shout != null; t += Time.deltaTime)
			{
				shout.transform.position = transform.position + Vector3.up * 2.8f + (Vector3)(Random.insideUnitCircle * 0.05f);
				shout.color = new Color(color.r, color.g, color.b, Mathf.Clamp01((time + 0.3f - t) / 0.3f));
				yield return null;
			}
			if (shout != null) Object.Destroy(shout.gameObject);
		}

		private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity =
			AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");
		private static readonly AccessTools.FieldRef<GunAmmo, int> CurrentAmmo =
			AccessTools.FieldRefAccess<GunAmmo, int>("currentAmmo");
	}

	// The beam: a glowing box along the aim. Each client deals tick damage and push to its own players the beam touches
	// (never the caster's team), and the host hits map objects every tick.
	public class KamehamehaBeam : MonoBehaviour
	{
		private const float Tick = 0.1f;
		private const float Open = 0.1f;                // grows to full width over this long
		private const float Close = 0.2f;               // ...and folds back over the last this long

		private Player _owner;
		private Vector2 _start, _dir;
		private float _length, _width, _damage, _time, _age, _objectTick;
		private System.Action _done;
		private SpriteRenderer _glow, _body, _core, _origin;

		public void Init(Player owner, Vector2 start, Vector2 dir, float length, float damage, float time, System.Action done)
		{
			_owner = owner;
			_start = start;
			_dir = dir;
			// At least 0.1 long, so the scale is never zero.
			_length = Mathf.Max(0.1f, length);
			_width = Kamehameha.BeamWidth;
			_damage = damage;
			_time = time;
			_done = done;

			// Centred halfway along the beam and turned to its direction; the layers then only
			// need scaling.
			transform.position = start + dir * _length / 2f;
			transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
			_glow = Layer("Glow", Kamehameha.Gold, 60);
			_body = Layer("Body", Color.Lerp(Kamehameha.Blue, Color.white, 0.4f), 61);
			_core = Layer("Core", Color.white, 62);
			_origin = Sprites.Create("Kamehameha origin", CardArt.Sprite("orb"), start, 1f, Kamehameha.Gold, 63);
		}

		// Children, so the whole beam rotates and scales as one.
		private SpriteRenderer Layer(string name, Color color, int order)
		{
			SpriteRenderer r = Sprites.Create(name, Sprites.Square, transform.position, 1f, color, order);
			r.transform.SetParent(transform, false);
			r.transform.localPosition = Vector3.zero;
			return r;
		}

		private void Update()
		{
			_age += Time.deltaTime;
			if (_age >= _time)
			{
				// The callback runs once, before the beam is destroyed.
				_done?.Invoke();
				_done = null;
				// The origin orb isn't a child of the beam, so it has to be destroyed separately.
				Object.Destroy(_origin.gameObject);
				Object.Destroy(gameObject); // children go with it
				return;
			}

			// The envelope rises from 0 to 1 over the first 0.1 s and falls over the last 0.2 s.
			// At 1.5 s the beam is at full width from 0.1 s to 1.3 s.
			float e = Mathf.Min(Mathf.Clamp01(_age / Open), Mathf.Clamp01((_time - _age) / Close));
			float width = _width * e * (1f + 0.07f * Mathf.Sin(_age * 45f));
			_glow.transform.localScale = new Vector3(_length, width * 1.5f, 1f);
			_glow.color = new Color(_glow.color.r, _glow.color.g, _glow.color.b, 0.45f);
			_body.transform.localScale = new Vector3(_length, width, 1f);
			_core.transform.localScale = new Vector3(_length, width * 0.4f, 1f);

			float originWidth = _origin.sprite != null ? _origin.sprite.bounds.size.x : 1f;
			_origin.transform.localScale = Vector3.one * width * 2f / originWidth;

			HurtLocalPlayers();
			if (PhotonNetwork.IsMasterClient)
			{
				_objectTick += Time.deltaTime;
				// A long frame is caught up with several ticks, so the object hits keep pace with
				// real time.
				while (_objectTick >= Tick)
				{
					_objectTick -= Tick;
					AffectObjects();
				}
			}
		}

		// Host-side, once per tick: powder kegs detonate, damageable map objects take a tick's damage and dynamic bodies are
		// pushed along the beam. Several colliders of one object still count once.
		private void AffectObjects()
		{
			float angle = Mathf.Atan2(_dir.y, _dir.x) * Mathf.Rad2Deg;
			// Rebuilt each tick, so an object is hit at most once per tick.
			HashSet<UnityEngine.Object> done = new HashSet<UnityEngine.Object>();
			foreach (Collider2D c in Physics2D.OverlapBoxAll(_start + _dir * _length / 2f, new Vector2(_length, _width), angle))
			{
				// Players are skipped here; HurtLocalPlayers deals with them.
				if (c == null || c.GetComponentInParent<Player>() != null) continue;
				PowderKegMono keg = c.GetComponentInParent<PowderKegMono>();
				if (keg != null)
				{
					// An owner that has left is reported as -1.
					if (done.Add(keg)) keg.Detonate(_damage / 10f, _owner != null ? _owner.playerID : -1);
					continue;
				}
				DamagableEvent dmg = c.GetComponentInParent<DamagableEvent>();
				if (dmg != null && !dmg.dead && done.Add(dmg)) dmg.TakeDamage(_dir * _damage / _time * Tick, c.bounds.center);

				Rigidbody2D rb = c.attachedRigidbody;
				if (rb != null && rb.bodyType == RigidbodyType2D.Dynamic && done.Add(rb))
				{
					Vector2 perp = Vector2.Perpendicular(_dir);
					// The sideways speed is kept and the speed along the beam is set to exactly
					// ObjectSpeed.
					rb.velocity = perp * Vector2.Dot(rb.velocity, perp) + _dir * Kamehameha.ObjectSpeed;
				}
			}
		}

		/// <summary>
		/// Time in the beam carries over between frames, so a partial tick isn't lost.
		/// </summary>
		private readonly Dictionary<Player, float> _inside = new Dictionary<Player, float>();

		// Each client hurts the players it owns, once per 0.1 s they spend in the beam: the damage goes out by RPC, the push is local.
		private void HurtLocalPlayers()
		{
			if (_owner == null) return;
			foreach (Player player in PlayerManager.instance.players)
			{
				if (player == null || player == _owner || player.teamID == _owner.teamID || player.data.dead) continue;
				// Only the owning client handles a player, so each tick's damage is sent once.
				if (!player.data.view.IsMine || !Touches(player)) continue;
				_inside.TryGetValue(player, out float inside);
				inside += Time.deltaTime;
				while (inside >= Tick)
				{
					inside -= Tick;
					// Example: 300 damage over 1.5 s gives 20 per tick, and 15 ticks make up the
					// 300.
					float value = _damage / _time * Tick;
					player.data.view.RPC("RPCA_SendTakeDamage", RpcTarget.All,
						_dir * value, (Vector2)player.transform.position, true, _owner.playerID);
					// Each tick pushes with an impulse of 250 (2500 × 0.1).
					player.data.healthHandler.CallTakeForce(_dir * Kamehameha.PushPerSecond * Tick, ForceMode2D.Impulse, false, true);
				}
				_inside[player] = inside;
			}
		}

		// Within half the beam's width, plus the player's collider size, of the beam's line.
		private bool Touches(Player p)
		{
			Vector2 pos = p.transform.position;
			// Clamped to the segment, so past either end the distance is measured to that
			// endpoint.
			float along = Mathf.Clamp(Vector2.Dot(pos - _start, _dir), 0f, _length);
			Collider2D col = p.GetComponent<Collider2D>();
			float hull = col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.y) : 0.5f;
			return Vector2.Distance(pos, _start + _dir * along) <= _width / 2f + hull;
		}
	}

	[HarmonyPatch(typeof(WeaponHandler), "Attack")]
	static class KamehamehaTriggerPatch
	{
		static bool Prefix(WeaponHandler __instance)
		{
			KamehamehaMono mono = Kamehameha.Of(__instance.gun);
			if (mono == null) return true;
			mono.HandleInput(__instance.gun);
			// Returning false skips the original Attack; normal shots for cannon holders only come
			// from HandleInput.
			return false;
		}
	}

	// While rooted the player can neither move nor jump.
	[HarmonyPatch(typeof(PlayerMovement), "Move")]
	static class KamehamehaRootMovePatch
	{
		static bool Prefix(PlayerMovement __instance)
		{
			KamehamehaMono mono = __instance.GetComponent<KamehamehaMono>();
			// This check runs on every client that has the mono, not only the owner.
			return mono == null || !mono.Rooted;
		}
	}

	[HarmonyPatch(typeof(PlayerJump), "Jump")]
	static class KamehamehaRootJumpPatch
	{
		static bool Prefix(PlayerJump __instance)
		{
			KamehamehaMono mono = __instance.GetComponent<KamehamehaMono>();
			return mono == null || !mono.Rooted;
		}
	}
}
