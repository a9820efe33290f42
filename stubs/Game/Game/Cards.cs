// Stand-in for the host game's cards: CardInfo, stats text, themes, categories, ApplyCardStats, CardChoice (the pick), the card bar and the card display.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>A card: its text, rarity, theme and categories; the template it was spawned from.</summary>
public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }
    public string cardName = "", cardDestription = "";
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public Rarity rarity;
    public CardThemeColor.CardThemeColorType colorTheme;
    public CardCategory[] categories = new CardCategory[0];
    public bool allowMultiple = true;
    public GameObject cardArt;
    public CardInfo sourceCard;

    /// <summary>A shown card draws its text and puts its art on its face.</summary>
    public void Start()
    {
        var displayer = GetComponentInChildren<CardInfoDisplayer>() ?? CardInfoDisplayer.Create(transform);
        displayer.DrawCard(cardStats, cardName, cardDestription, null, false);
        if (cardArt != null) Instantiate(cardArt, displayer.transform).SetActive(true);
    }
}

/// <summary>One stat line of a card.</summary>
public class CardInfoStat
{
    public enum SimpleAmount { notAssigned, aLittleBitOf, Some, aLotOf, aHugeAmountOf, slightlyLower, lower, aLotLower, slightlySmaller, smaller }
    public string stat, amount;
    public bool positive;
    public SimpleAmount simepleAmount;
}

/// <summary>A card colour theme.</summary>
public class CardThemeColor
{
    public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink }
    public CardThemeColorType themeType;
    public Color targetColor, bgColor;
}

/// <summary>A named card category.</summary>
public class CardCategory : ScriptableObject { }

/// <summary>
/// Applies a card to players the way the game does: the card object's Gun, CharacterStatModifiers
/// and Block values go onto the player's (multipliers multiply, additions add, lists append), the card
/// joins data.currentCards, then <see cref="OnApplied"/> runs (UnboundLib calls the card's OnAddCard there).
/// </summary>
public class ApplyCardStats : MonoBehaviour
{
    /// <summary>Called at the end of every <see cref="ApplyStats"/> with the card object and the player.</summary>
    public static Action<ApplyCardStats, Player> OnApplied;
    public Player playerToUpgrade;

    /// <summary>Picks the card for these players (offline).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OFFLINE_Pick(Player[] players)
    {
        foreach (var p in players) Pick(p);
    }

    /// <summary>Picks the card for the players of these Photon actors.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Pick(int[] actorIDs)
    {
        var players = PlayerManager.instance != null ? PlayerManager.instance.players : new List<Player>();
        foreach (int actor in actorIDs) foreach (var p in players.Where(p => p != null && p.data.view.OwnerActorNr == actor).ToList()) Pick(p);
    }

    private void Pick(Player player)
    {
        if (player == null) return;
        playerToUpgrade = player;
        ApplyStats();
        var card = GetComponent<CardInfo>();
        if (CardBarHandler.instance != null && card != null) CardBarHandler.instance.AddCard(player.playerID, card.sourceCard != null ? card.sourceCard : card);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStats()
    {
        var player = playerToUpgrade;
        if (player == null) return;
        var data = player.data;
        var card = GetComponent<CardInfo>();
        var from = GetComponent<Gun>();
        var gun = data.weaponHandler.gun;
        var ammo = gun.GetComponentInChildren<GunAmmo>(true);
        if (from != null)
        {
            gun.damage *= from.damage; gun.attackSpeed *= from.attackSpeed; gun.projectileSpeed *= from.projectileSpeed;
            gun.reloadTime *= from.reloadTime; gun.knockback *= from.knockback; gun.gravity *= from.gravity;
            gun.bulletDamageMultiplier *= from.bulletDamageMultiplier; gun.projectielSimulatonSpeed *= from.projectielSimulatonSpeed;
            gun.attackSpeedMultiplier *= from.attackSpeedMultiplier; gun.multiplySpread *= from.multiplySpread;
            gun.speedMOnBounce *= from.speedMOnBounce; gun.dmgMOnBounce *= from.dmgMOnBounce; gun.recoilMuiltiplier *= from.recoilMuiltiplier;
            gun.hitMovementMultiplier *= from.hitMovementMultiplier;
            gun.numberOfProjectiles += from.numberOfProjectiles; gun.bursts += from.bursts; gun.reflects += from.reflects;
            gun.smartBounce += from.smartBounce; gun.randomBounces += from.randomBounces; gun.timeBetweenBullets += from.timeBetweenBullets;
            gun.spread += from.spread; gun.evenSpread += from.evenSpread; gun.reloadTimeAdd += from.reloadTimeAdd;
            gun.projectileSize += from.projectileSize; gun.size += from.size; gun.drag += from.drag; gun.destroyBulletAfter += from.destroyBulletAfter;
            gun.ignoreWalls |= from.ignoreWalls; gun.unblockable |= from.unblockable; gun.dontAllowAutoFire |= from.dontAllowAutoFire;
            if (from.projectileColor != Color.black) gun.projectileColor = from.projectileColor;
            if (from.objectsToSpawn != null) gun.objectsToSpawn = (gun.objectsToSpawn ?? new ObjectsToSpawn[0]).Concat(from.objectsToSpawn).ToArray();
            if (ammo != null)
            {
                ammo.maxAmmo = Mathf.Max(1, ammo.maxAmmo + from.ammo);
                ammo.ammoReg += from.ammoReg;
                ammo.ReDrawTotalBullets();
            }
        }
        var s = GetComponent<CharacterStatModifiers>();
        if (s != null)
        {
            var t = data.stats;
            data.maxHealth *= s.health;
            data.health *= s.health;
            t.health *= s.health; t.movementSpeed *= s.movementSpeed; t.jump *= s.jump; t.sizeMultiplier *= s.sizeMultiplier;
            t.gravity *= s.gravity; t.tasteOfBloodSpeed *= s.tasteOfBloodSpeed; t.rageSpeed *= s.rageSpeed;
            t.lifeSteal += s.lifeSteal; t.secondsToTakeDamageOver += s.secondsToTakeDamageOver; t.slow += s.slow; t.regen += s.regen;
            t.numberOfJumps += s.numberOfJumps; data.jumps += s.numberOfJumps;
            t.respawns += s.respawns; t.remainingRespawns += s.respawns;
            t.automaticReload &= s.automaticReload;
            data.healthHandler.regeneration += s.regen;
            foreach (var o in s.objectsAddedToPlayer)
            {
                if (o == null) continue;
                var added = Instantiate(o, player.transform.position, Quaternion.identity);
                added.transform.SetParent(player.transform, true);
                added.SetActive(true);
                t.objectsAddedToPlayer.Add(added);
            }
            t.ConfigureMassAndSize();
        }
        var b = GetComponent<Block>();
        if (b != null)
        {
            var to = data.block;
            to.cdMultiplier *= b.cdMultiplier; to.cdAdd += b.cdAdd; to.forceToAdd += b.forceToAdd; to.forceToAddUp += b.forceToAddUp;
            to.healing += b.healing; to.additionalBlocks += b.additionalBlocks;
            to.objectsToSpawn.AddRange(b.objectsToSpawn);
        }
        if (card != null) data.currentCards.Add(card.sourceCard != null ? card.sourceCard : card);
        OnApplied?.Invoke(this, player);
    }
}

/// <summary>Who picks: a whole team, or one player.</summary>
public enum PickerType { Team, Player }

/// <summary>
/// The pick phase: a hand of cards is dealt (<see cref="SpawnUniqueCard"/> per slot), the picker chooses one
/// (<see cref="DoPlayerSelect"/>: by <see cref="Chooser"/>, at random by default) and it is applied to the
/// picker(s) through <see cref="ApplyCardStats.OFFLINE_Pick"/>.
/// </summary>
public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    /// <summary>Chooses the index of the picked card in the hand; null picks at random; a negative index waits a frame.</summary>
    public static Func<CardChoice, List<GameObject>, int> Chooser;
    /// <summary>Whether the picker may be dealt the card (the mod libraries' checks); null allows every card.</summary>
    public static Func<Player, CardInfo, bool> IsAllowed;
    /// <summary>How often a rarity is dealt (the mod libraries' rarities); null: Common 1, Uncommon 0.4, Rare 0.1.</summary>
    public static Func<CardInfo.Rarity, float> RarityWeight;
    public int pickrID = -1, handSize = 5;
    public CardInfo[] cards = new CardInfo[0];
    public bool IsPicking;
    public PickerType pickerType;
    public List<GameObject> spawnedCards = new List<GameObject>();
    public Transform[] children = new Transform[0];
    public GameObject picked;

    public void Awake()
    {
        instance = this;
        if (children.Length == 0)
        {
            children = new Transform[handSize];
            for (int i = 0; i < handSize; i++)
            {
                children[i] = new GameObject("CardSlot" + i).transform;
                children[i].SetParent(transform, false);
                children[i].localPosition = new Vector3((i - (handSize - 1) / 2f) * 6f, 0f, 0f);
            }
        }
    }

    /// <summary>Runs picksToSet picks for the picker (a team or a player id): each deals a hand, waits for the choice and applies it.</summary>
    public IEnumerator DoPick(int picksToSet, int picketIDToSet, PickerType pType = PickerType.Team)
    {
        pickrID = picketIDToSet;
        pickerType = pType;
        IsPicking = true;
        for (int i = 0; i < picksToSet; i++)
        {
            picked = null;
            spawnedCards.Clear();
            foreach (var slot in children)
            {
                var card = SpawnUniqueCard(slot.position, slot.rotation);
                if (card != null) spawnedCards.Add(card);
            }
            while (picked == null && spawnedCards.Count > 0)
            {
                yield return null;
                var select = DoPlayerSelect();
                if (select != null) yield return select;
            }
            if (picked != null) Pick(picked, true);
        }
        IsPicking = false;
        pickrID = -1;
    }

    /// <summary>The picker's choice in the dealt hand (once per frame until a card is picked).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoPlayerSelect()
    {
        int index = Chooser != null ? Chooser(this, spawnedCards) : UnityEngine.Random.Range(0, spawnedCards.Count);
        if (index >= 0 && index < spawnedCards.Count && spawnedCards[index] != null) picked = spawnedCards[index];
        yield break;
    }

    /// <summary>Applies the card to the picker(s) and clears the hand.</summary>
    public void Pick(GameObject pickedCard, bool clear)
    {
        var players = PlayerManager.instance == null ? new Player[0]
            : pickerType == PickerType.Player ? PlayerManager.instance.players.Where(p => p != null && p.playerID == pickrID).ToArray()
            : PlayerManager.instance.GetPlayersInTeam(pickrID);
        var stats = pickedCard != null ? pickedCard.GetComponent<ApplyCardStats>() : null;
        if (stats != null) stats.OFFLINE_Pick(players);
        if (!clear) return;
        foreach (var c in spawnedCards) if (c != null) Destroy(c);
        spawnedCards.Clear();
    }

    /// <summary>The player picking (the team's first player for a team pick), or null.</summary>
    public Player Picker()
    {
        if (pickrID < 0 || PlayerManager.instance == null) return null;
        return pickerType == PickerType.Player ? PlayerManager.instance.GetPlayerWithID(pickrID) : PlayerManager.instance.GetPlayersInTeam(pickrID).FirstOrDefault();
    }

    /// <summary>
    /// Deals a card of the pool that the picker is allowed (<see cref="IsAllowed"/>) and that is not in the hand yet
    /// (a card already in the hand when no other is left), drawn by rarity weight; null when no card is allowed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnUniqueCard(Vector3 pos, Quaternion rot)
    {
        var picker = Picker();
        var inHand = spawnedCards.Where(c => c != null).Select(c => c.name.Replace("(Clone)", "")).ToList();
        var allowed = cards.Where(c => c != null && (picker == null || IsAllowed == null || IsAllowed(picker, c))).ToList();
        var pool = allowed.Where(c => !inHand.Contains(c.gameObject.name)).ToList();
        if (pool.Count == 0) pool = allowed;
        if (pool.Count == 0) return null;
        var weights = pool.Select(c => RarityWeight != null ? RarityWeight(c.rarity) : c.rarity == CardInfo.Rarity.Common ? 1f : c.rarity == CardInfo.Rarity.Uncommon ? 0.4f : 0.1f).ToList();
        float roll = UnityEngine.Random.Range(0f, weights.Sum());
        int pick = 0;
        while (pick < pool.Count - 1 && roll > weights[pick]) roll -= weights[pick++];
        return Spawn(pool[pick].gameObject, pos, rot);
    }

    /// <summary>Spawns a card object (through Photon when registered) that remembers its template; a shown card has a view and a shootable face.</summary>
    public GameObject Spawn(GameObject objToSpawn, Vector3 pos, Quaternion rot)
    {
        GameObject card;
        if (PhotonNetwork.PrefabPool.ResourceCache.ContainsKey(objToSpawn.name)) card = PhotonNetwork.Instantiate(objToSpawn.name, pos, rot);
        else { card = Instantiate(objToSpawn, pos, rot); card.name = objToSpawn.name; card.SetActive(true); }
        if (card.GetComponent<PhotonView>() == null) card.AddComponent<PhotonView>();
        if (card.GetComponentInChildren<DamagableEvent>() == null)
        {
            var face = new GameObject("Damagable");
            face.transform.SetParent(card.transform, false);
            face.AddComponent<DamagableEvent>();
            face.AddComponent<BoxCollider2D>().size = new Vector2(4f, 6f);
        }
        var info = card.GetComponent<CardInfo>();
        if (info != null) info.sourceCard = objToSpawn.GetComponent<CardInfo>();
        return card;
    }
}

/// <summary>The pick screen's visuals.</summary>
public class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;
    public bool isShowinig;
    public int pickerID;

    public void Awake() => instance = this;

    public void Show(int pickerID = 0, bool animateIn = false)
    {
        isShowinig = true;
        this.pickerID = pickerID;
    }

    public void Hide() => isShowinig = false;
}

/// <summary>Draws a card's face: name, description and one row (name, value) per stat under the grid.</summary>
public class CardInfoDisplayer : MonoBehaviour
{
    public TextMeshProUGUI effectText, nameText;
    public GameObject grid, statObject;

    /// <summary>A card face under the card (texts, grid and row template).</summary>
    public static CardInfoDisplayer Create(Transform card)
    {
        var face = new GameObject("CardBase", typeof(RectTransform));
        face.transform.SetParent(card, false);
        var d = face.AddComponent<CardInfoDisplayer>();
        d.nameText = Text("Name", face.transform);
        d.effectText = Text("Effect", face.transform);
        d.grid = new GameObject("Grid", typeof(RectTransform));
        d.grid.transform.SetParent(face.transform, false);
        d.statObject = new GameObject("StatObject", typeof(RectTransform));
        d.statObject.transform.SetParent(d.grid.transform, false);
        Text("Stat", d.statObject.transform);
        Text("Value", d.statObject.transform);
        d.statObject.SetActive(false);
        return d;
    }

    private static TextMeshProUGUI Text(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawCard(CardInfoStat[] stats, string cardName, string description = "", Sprite image = null, bool charge = false)
    {
        if (nameText != null) nameText.text = (cardName ?? "").ToUpper();
        if (effectText != null) effectText.text = description;
        if (grid == null || statObject == null) return;
        foreach (Transform row in grid.transform) if (row.gameObject != statObject) Destroy(row.gameObject);
        foreach (var stat in stats ?? new CardInfoStat[0])
        {
            var row = Instantiate(statObject, grid.transform);
            row.name = statObject.name;
            row.SetActive(true);
            row.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = stat?.stat;
            row.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = stat?.amount;
        }
    }
}

/// <summary>The card bars: one per player, indexed by player id.</summary>
public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    public CardBar[] cardBars = new CardBar[0];

    public void Awake() => instance = this;

    /// <summary>The bar of a player, made on first use.</summary>
    public CardBar Bar(int playerID)
    {
        if (playerID < 0) return null;
        if (playerID >= cardBars.Length) Array.Resize(ref cardBars, playerID + 1);
        if (cardBars[playerID] == null)
        {
            var go = new GameObject("Bar" + playerID);
            go.transform.SetParent(transform, false);
            cardBars[playerID] = go.AddComponent<CardBar>();
        }
        return cardBars[playerID];
    }

    public void AddCard(int playerID, CardInfo card) => Bar(playerID)?.AddCard(card);

    public void ClearCardBar(int playerID) => Bar(playerID)?.ClearBar();
}

/// <summary>A player's card bar: the cards taken, and the one shown on hover.</summary>
public class CardBar : MonoBehaviour
{
    public List<CardInfo> cards = new List<CardInfo>();
    public CardInfo hovered;
    private GameObject _shown;

    public void AddCard(CardInfo card) => cards.Add(card);

    public void ClearBar() => cards.Clear();

    /// <summary>Shows a copy of the card over the bar (drawn as a shown card).</summary>
    public void OnHover(CardInfo card, Vector3 hoverPos)
    {
        StopHover();
        hovered = card;
        if (card == null) return;
        _shown = Instantiate(card.gameObject, transform);
        _shown.GetComponent<CardInfo>().sourceCard = card;
        _shown.SetActive(true);
    }

    public void StopHover()
    {
        hovered = null;
        if (_shown != null) Destroy(_shown);
        _shown = null;
    }
}
