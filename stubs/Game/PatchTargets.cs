// Stand-in for the game methods the plug-in's patches (Sentinel, Revive, RoomPrivacy) target that the other game files lack.
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

/// <summary>Marks a method that the game's debug console offers as a command.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ConsoleCommandAttribute : Attribute { }

public partial class Character
{
    /// <summary>Before a death: a checkpoint that applies saves the climber (true, no death). The stand-in has none.</summary>
    public bool TryCheckpoint() => WillDoCheckpoint(out CheckpointFlag _);

    /// <summary>Dies at once, without passing out first (void, lava); the owner's client decides.</summary>
    public void DieInstantly()
    {
        if (IsLocal) DieInstantlyLocal();
    }

    public void DieInstantlyLocal()
    {
        if (!data.dead && !TryCheckpoint()) Die();
    }

    /// <summary>Each frame while passed out: the death timer runs out after PassedOutDeathSeconds, then the climber dies.</summary>
    private void HandlePassedOut()
    {
        if (!data.passedOut || data.dead) return;
        data.deathTimer += Time.deltaTime / PassedOutDeathSeconds;
        if (data.deathTimer >= 1f && !TryCheckpoint()) Die();
    }

    private const float PassedOutDeathSeconds = 30f;

    /// <summary>The warp as every client receives it.</summary>
    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof) => WarpPlayer(position, poof);

    /// <summary>Ends the game as a win for everyone (debug path).</summary>
    [PunRPC]
    public void RPCEndGame_ForceWin() => EndGame();

    /// <summary>An impulse on the climber (cannon, explosion, wind).</summary>
    public void AddForce(Vector3 move)
    {
        transform.position += move * Time.deltaTime;
        data.isGrounded = false;
    }
}

public partial class CharacterItems
{
    /// <summary>Asks the master for the named item in the climber's hand.</summary>
    public void SpawnItemInHand(string itemName) => photonView.RPC("RPC_SpawnItemInHand", RpcTarget.MasterClient, itemName);

    /// <summary>Puts the named item into the first free slot and equips it.</summary>
    [PunRPC]
    public void RPC_SpawnItemInHand(string itemName)
    {
        ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
        Item prefab = db != null ? db.Objects.Find(i => i != null && i.name == itemName) : null;
        ItemSlot slot = prefab != null && character.player != null ? Array.Find(character.player.itemSlots, s => s.IsEmpty()) : null;
        if (slot == null) return;
        slot.prefab = prefab;
        EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
    }

    [ConsoleCommand]
    public static void SpawnItem(string itemName)
    {
        Character local = Character.localCharacter;
        if (local != null && local.refs.items != null) local.refs.items.SpawnItemInHand(itemName);
    }
}

public partial class HostState
{
    /// <summary>The options of the Photon room a host opens.</summary>
    public static RoomOptions HostRoomOptions() => new RoomOptions();
}
