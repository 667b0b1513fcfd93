// Stand-in for the WesleysEnemies mod, of which nothing here tells what its voodoo doll does: the
// smallest doll that VoodooDollDamage needs. Assumed: hurting the doll deals the damage to the
// player it is linked to, through DamagePlayer(attacker, victim, damage). Each hit is recorded.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace WesleysEnemies
{
    [BepInPlugin("WesleysEnemies", "WesleysEnemies", "1.0.0")]
    public class WesleysEnemiesPlugin : BaseUnityPlugin { }

    public class VoodooDoll : MonoBehaviour
    {
        /// <summary>Who took damage from the doll, and how much.</summary>
        public readonly List<(PlayerAvatar Player, int Damage)> Hits = new();

        /// <summary>The attacker hurt the doll; the damage lands on its linked victim.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(PlayerAvatar attacker, PlayerAvatar victim, int damage) => Hits.Add((victim, damage));
    }
}
