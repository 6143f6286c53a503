/*
 * Three hero roles with fixed values, and four character equipment slot types.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    public enum HeroRoleId { Lumi = 0, Bram = 1, Nox = 2 }

    public enum CharacterEquipmentSlotType { Mask, LeftWeapon, RightWeapon, BackOrnament }
}
