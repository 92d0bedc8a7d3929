// Stand-in for the game's shopkeeper: plain ruckus and item-appraisal logic in the shapes that the
// plug-in's patches check (threshold reads, the literals 1000, 800 and 950, the tries limit of 3).
// It is not the game's code: scores, chances and prices here are its own.
using UnityEngine;

public class ShopKeeper : MonoBehaviour
{
    public enum ItemState
    {
        Idle,
        Notice,
        Verdict,
    }

    public static ShopKeeper instance;
    /// <summary>The scores of the four warning stages.</summary>
    public static float[] angryScoreThresholds = { 300f, 500f, 700f, 900f };

    public float ruckusScore;
    public int warningStage;
    public bool finalWarning;
    public int warnings;
    public int angryObservations;
    public int shots;
    public int hits;
    public float shotHitChance = 0.5f;
    public bool sleeping;
    public PlayerAvatar ruckusPlayer;
    /// <summary>What the keeper last did, in words.</summary>
    public string lastAction;

    public int itemDiscountAttempts;
    public Vector2 itemLikeDiscountRange = new Vector2(0.5f, 0.7f);
    public int itemLikeDiscountMinimumValue = 5000;
    public ItemState itemState;
    public ItemAttributes itemCurrent;
    public PlayerAvatar itemPresenter;
    public int itemMeleeAttacks;
    public int itemDenials;

    public void Start()
    {
        instance = this;
    }

    public void PlayerShotGun(PlayerAvatar player)
    {
        AddRuckusScore(player, 100f);
    }

    public void PlayerLaserTick(PlayerAvatar player)
    {
        AddRuckusScore(player, 10f);
    }

    public void PlayerActivatedExplosive(PlayerAvatar player)
    {
        AddRuckusScore(player, 50f);
    }

    public void PlayerActivatedMine(PlayerAvatar player)
    {
        AddRuckusScore(player, 50f);
    }

    public void PlayerExplosiveDetonated(PlayerAvatar player)
    {
        AddRuckusScore(player, 200f);
    }

    public void PlayerStaffCast(PlayerAvatar player)
    {
        AddRuckusScore(player, 50f);
    }

    public void PlayerMeleeHitPhysObject(PlayerAvatar player)
    {
        AddRuckusScore(player, 25f);
    }

    public void PlayerDriftingTick(PlayerAvatar player)
    {
        AddRuckusScore(player, 5f);
    }

    /// <summary>Running oneself over counts for less than ramming somebody else.</summary>
    public void PlayerVehicleImpactHitPlayer(PlayerAvatar driver, PlayerAvatar victim)
    {
        if (driver == victim)
        {
            AddRuckusScore(driver, 25f);
        }
        else
        {
            AddRuckusScore(driver, 100f);
        }
    }

    public void PlayerPhysObjectHitPlayer(PlayerAvatar thrower, float impact)
    {
        if (impact > 50f)
        {
            AddRuckusScore(thrower, 150f);
        }
        else
        {
            AddRuckusScore(thrower, 50f);
        }
    }

    public void PlayerDamagedPlayer(PlayerAvatar attacker, int damage)
    {
        if (damage < 10)
        {
            AddRuckusScore(attacker, 50f);
        }
        else if (damage < 30)
        {
            AddRuckusScore(attacker, 100f);
        }
        else if (damage < 60)
        {
            AddRuckusScore(attacker, 200f);
        }
        else
        {
            AddRuckusScore(attacker, 400f);
        }
    }

    public void PlayerCarryThrust(PlayerAvatar player, bool thrown)
    {
        if (thrown)
        {
            AddRuckusScore(player, 100f);
        }
        else
        {
            AddRuckusScore(player, 20f);
        }
    }

    /// <summary>
    /// An awake keeper reacts at once: below the first stage he glares, each stage reached is
    /// warned once, and at 1000 he shoots. A sleeping one reacts when he wakes.
    /// </summary>
    public void AddRuckusScore(PlayerAvatar player, float score)
    {
        ruckusPlayer = player;
        ruckusScore += score;
        if (sleeping)
        {
            return;
        }
        if (ruckusScore >= 1000f)
        {
            // The score drops before the shot; hitting or missing then sets it again.
            ruckusScore = 800f;
            ShootAtPlayer(player);
            return;
        }
        if (ruckusScore < angryScoreThresholds[0])
        {
            TriggerAngryObservation(player);
            return;
        }
        int stage = 0;
        while (stage < angryScoreThresholds.Length && ruckusScore >= angryScoreThresholds[stage])
        {
            stage++;
        }
        if (stage > warningStage)
        {
            warningStage = stage;
            WarnPlayer(player, stage == angryScoreThresholds.Length);
        }
        else
        {
            TriggerAngryObservation(player);
        }
    }

    public void WakeUp()
    {
        sleeping = false;
        ExcusePendingWarningsOnWake();
        CheckPendingRuckusActions();
    }

    /// <summary>Stages passed in his sleep count as warned, so waking brings no string of warnings.</summary>
    public void ExcusePendingWarningsOnWake()
    {
        while (warningStage < angryScoreThresholds.Length && ruckusScore >= angryScoreThresholds[warningStage])
        {
            warningStage++;
        }
    }

    /// <summary>Reacts to the score held while the keeper could not.</summary>
    public void CheckPendingRuckusActions()
    {
        if (sleeping || !ruckusPlayer || ruckusScore < angryScoreThresholds[0])
        {
            return;
        }
        if (ruckusScore >= 1000f)
        {
            ruckusScore = 800f;
            ShootAtPlayer(ruckusPlayer);
            return;
        }
        int stage = warningStage;
        while (stage < angryScoreThresholds.Length && ruckusScore >= angryScoreThresholds[stage])
        {
            stage++;
        }
        if (stage > warningStage)
        {
            warningStage = stage;
            WarnPlayer(ruckusPlayer, stage == angryScoreThresholds.Length);
        }
    }

    public void TriggerAngryObservation(PlayerAvatar player)
    {
        angryObservations++;
        lastAction = $"glared at {player.playerName}";
    }

    public void WarnPlayer(PlayerAvatar player, bool final)
    {
        warnings++;
        finalWarning = final;
        lastAction = $"warned {player.playerName} (stage {warningStage}{(final ? ", final" : "")})";
    }

    public void ShootAtPlayer(PlayerAvatar player)
    {
        shots++;
        if (Random.value < shotHitChance)
        {
            ResolveRuckusPunishment();
            lastAction = $"shot {player.playerName} and hit";
        }
        else
        {
            ResolveRuckusPunishmentFailed();
            lastAction = $"shot at {player.playerName} and missed";
        }
    }

    public void ResolveRuckusPunishment()
    {
        hits++;
        ruckusScore = 800f;
    }

    /// <summary>A miss leaves the keeper closer to his next shot than a hit.</summary>
    public void ResolveRuckusPunishmentFailed()
    {
        ruckusScore = 950f;
    }

    /// <summary>
    /// A player holds an item up to the keeper. He notices it here, and Update carries his reaction
    /// on, one state a frame, as the game's state machine does.
    /// </summary>
    public void PresentItem(PlayerAvatar player, ItemAttributes item)
    {
        if (!ItemPresentationCanStart())
        {
            return;
        }
        itemPresenter = player;
        itemCurrent = item;
        if (ItemPresentationTargetValid())
        {
            ItemNoticeStart();
        }
        else
        {
            ItemDenyPhysics();
        }
    }

    public void Update()
    {
        switch (itemState)
        {
            case ItemState.Notice:
                UpdateStateRPC(TryStartItemDiscount() ? ItemState.Verdict : ItemState.Idle);
                break;
            case ItemState.Verdict:
                if (ItemVerdictPositiveGet())
                {
                    ItemDiscountApply();
                }
                else
                {
                    ItemMeleeAttackTrySetup();
                    ItemDislikeAffectApply();
                }
                UpdateStateRPC(ItemState.Idle);
                break;
        }
    }

    public bool ItemPresentationCanStart()
    {
        return !sleeping && itemState == ItemState.Idle;
    }

    public bool ItemPresentationTargetValid()
    {
        return itemCurrent && !itemCurrent.broken && itemDiscountAttempts < 3;
    }

    /// <summary>Out of tries, the keeper pushes the item back.</summary>
    public void ItemDenyPhysics()
    {
        if (itemCurrent && itemDiscountAttempts >= 3)
        {
            itemDenials++;
            lastAction = $"pushed back the {itemCurrent.itemName}";
        }
    }

    public void ItemNoticeStart()
    {
        if (itemDiscountAttempts >= 3)
        {
            return;
        }
        UpdateStateRPC(ItemState.Notice);
        lastAction = $"looked at the {itemCurrent.itemName}";
    }

    public bool TryStartItemDiscount()
    {
        return itemCurrent && itemDiscountAttempts < 3;
    }

    /// <summary>Each verdict uses up one try.</summary>
    public void UpdateStateRPC(ItemState state)
    {
        itemState = state;
        if (state == ItemState.Verdict)
        {
            itemDiscountAttempts = Mathf.Clamp(itemDiscountAttempts + 1, 0, 3);
        }
    }

    public bool ItemVerdictPositiveGet()
    {
        return Random.Range(0, 2) == 0;
    }

    /// <summary>Takes a fraction drawn from the range off the price, and at least the minimum.</summary>
    public void ItemDiscountApply()
    {
        int discount = System.Math.Max((int)(itemCurrent.value * Random.Range(itemLikeDiscountRange.x, itemLikeDiscountRange.y)), itemLikeDiscountMinimumValue);
        itemCurrent.value = System.Math.Max(0, itemCurrent.value - discount);
        lastAction = $"liked the {itemCurrent.itemName}: now ${itemCurrent.value}";
    }

    /// <summary>A refused weapon is swung at the player who presented it.</summary>
    public bool ItemMeleeAttackTrySetup()
    {
        if (!itemCurrent.weapon)
        {
            return false;
        }
        itemMeleeAttacks++;
        lastAction = $"attacked {itemPresenter.playerName} with the {itemCurrent.itemName}";
        return true;
    }

    public void ItemDislikeAffectApply()
    {
        itemCurrent.broken = true;
        lastAction = $"refused the {itemCurrent.itemName}, which breaks";
    }

    public bool InItemReactionFlow()
    {
        return itemState != ItemState.Idle;
    }
}
