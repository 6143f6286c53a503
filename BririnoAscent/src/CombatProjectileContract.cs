/*
 * Byte-backed enums for hostile attack hit shapes and projectile outcomes.
 */
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public enum HostileAttackShape : byte { Circle, Line, SweptSegment }
    public enum HostileProjectileResolution : byte { None, Hit, Dodged }
}
