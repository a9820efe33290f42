/*
 * Gives a player a jetpack. The owning client alone simulates flight: while airborne with jump
 * held long enough and fuel left, it burns fuel and pulls vertical speed toward a climb speed, and
 * it refills fuel on landing or death. On each start or stop it logs the change and, when online,
 * sends it by RPC so other clients set their copy's _flying. LateUpdate then runs on every client,
 * placing the pack behind the player and showing a flickering flame while _flying is true.
 */
using UnityEngine;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using Photon.Pun;
using LanroRex.Effects;

namespace LanroRex.Cards
{
	// Real PhotonViews can't be added at runtime, so each flame on/off goes out as an RPC to the other players.
	public class JetpackMono : MonoBehaviour
	{
		private Player _player;

		[HideWhenVanished] private SpriteRenderer _pack;
		[HideWhenVanished] private SpriteRenderer _flame;

		private float _fuel;
		private bool _flying;

		private void Awake()
		{
			_player = GetComponent<Player>();
			_pack = Sprites.Create("Jetpack", CardArt.Sprite("jetpack"), transform.position, 1f, Color.white, 10);
			_flame = Sprites.Create("Jetpack flame", CardArt.Sprite("flame"), transform.position, 1f, Color.white, 10);
		}

		private void OnDestroy()
		{
			if (_pack != null) Object.Destroy(_pack.gameObject);
			if (_flame != null) Object.Destroy(_flame.gameObject);
		}

		private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity =
			AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

		private void Update()
		{
			CharacterData data = _player.data;
			// Remote copies never simulate; their _flying comes only from RPCA_Flying.
			if (!data.view.IsMine) return;
			Fly(data);
		}

		private void Fly(CharacterData data)
		{
			// Capacity scales with copies of the card, and Max(1, …) keeps one copy's worth even
			// if the count reads 0; with two copies it is 2 × Jetpack.Fuel seconds.
			float maxFuel = Jetpack.Fuel * Mathf.Max(1, ChaosCard.Count(_player, Jetpack.Card));
			if (data.isGrounded || data.dead) _fuel = maxFuel;

			bool fly = !data.dead && !data.isGrounded && data.input.jumpIsPressed
			           && data.sinceJump >= Jetpack.JumpHold && _fuel > 0f;
			if (fly)
			{
				_fuel -= Time.deltaTime;
				// Keep the airborne timer near zero so wall/ground logic doesn't cut the climb off mid-flight.
				data.sinceGrounded = 0f;
				Vector2 vel = Velocity(data.playerVel);
				float climb = FlySpeed(_player);
				// Only y changes: it moves toward climb by climb × ThrustPerSecond per second, so
				// falling speed is pulled up and faster rising speed is pulled back down to climb.
				Velocity(data.playerVel) = new Vector2(vel.x, Mathf.MoveTowards(vel.y, climb, climb * Jetpack.ThrustPerSecond * Time.deltaTime));
			}
			// The log and RPC fire only on transitions, not every frame.
			if (fly == _flying) return;

			_flying = fly;
			LanroRex.Log.LogInfo($"Jetpack: player {_player.playerID} {(fly ? "starts" : "stops")} flying (climb {FlySpeed(_player):F0}/s, " +
			                          $"fuel {_fuel:F2}s, grounded {data.isGrounded}, jump held {data.input.jumpIsPressed})");
			if (PlayerOverlay.Online) NetworkingManager.RPC_Others(typeof(JetpackMono), nameof(RPCA_Flying), _player.playerID, fly);
		}

		// Half of the biggest jump this player can possibly manage: the full jump speed, which is 0.018 * upForce * jump stat (see PlayerJump.Jump).
		private static float FlySpeed(Player p)
		{
			PlayerJump jump = p.GetComponent<PlayerJump>();
			float jumpSpeed = 0.018f * (jump != null ? jump.upForce : 0f) * p.data.stats.jump;
			// Without a PlayerJump, jumpSpeed is 0, and MinFlySpeed is the floor.
			return Mathf.Max(Jetpack.MinFlySpeed, Jetpack.FlyVsJump * jumpSpeed);
		}

		[UnboundRPC]
		private static void RPCA_Flying(int playerId, bool flying)
		{
			Player p = PlayerManager.instance.players.Find(p => p.playerID == playerId);
			JetpackMono m = p != null ? p.GetComponent<JetpackMono>() : null;
			// An unknown player id or a player without the component is ignored.
			if (m != null) m._flying = flying;
		}

		private float _facing = 1f;

		private void LateUpdate()
		{
			bool alive = !_player.data.dead;
			_pack.enabled = alive;
			_flame.enabled = alive && _flying;
			if (!alive) return;

			float dir = _player.data.aimDirection.x;
			// The dead zone keeps the last facing while aiming nearly straight up or down.
			if (Mathf.Abs(dir) > 0.1f) _facing = Mathf.Sign(dir);

			float d = PlayerOverlay.Diameter(_player);
			Sprite packSprite = _pack.sprite;
			float packWidth = 0.7f * d;
			Vector3 pos = transform.position + new Vector3(-_facing * 0.55f * d, -0.05f * d, 0f);
			_pack.transform.position = pos;
			// Scales so the sprite's height equals packWidth, falling back to a divisor of 1
			// without a sprite.
			_pack.transform.localScale = Vector3.one * packWidth / (packSprite != null ? packSprite.bounds.size.y : 1f);
			_pack.transform.rotation = Quaternion.Euler(0f, 0f, _facing * 8f);
			PlayerOverlay.InFront(_pack, _player, 1);

			if (_flying)
			{
				Sprite flame = _flame.sprite;
				float flicker = 1f + 0.25f * Mathf.Sin(Time.time * 45f) + 0.1f * UnityEngine.Random.value;
				float length = 0.55f * d * flicker;
				// Hangs the flame below the pack: half the pack width plus 45% of the flame's
				// length.
				_flame.transform.position = pos + Vector3.down * (packWidth * 0.5f + length * 0.45f);
				_flame.transform.localScale = new Vector3(packWidth * 0.6f / (flame != null ? flame.bounds.size.x : 1f),
				                                          length / (flame != null ? flame.bounds.size.y : 1f), 1f);
				PlayerOverlay.InFront(_flame, _player, 1);
			}
		}
	}
}
