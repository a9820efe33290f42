/*
 * Checks that loading the plug-in registers its credits, applies its Harmony patches under its own
 * id and builds its cards. The test walks every class in the plug-in assembly that carries a
 * HarmonyPatch attribute, resolves the target that attribute names and asserts that a prefix,
 * postfix or finalizer from that same class is attached there. It then counts the cards that carry
 * ChaosCard and how many of them are disabled.
 */
using System.Linq;
using HarmonyLib;
using LanroRex.Cards;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

namespace LanroRex.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakePatchesTheGameAndStartBuildsEveryCard()
        {
            Host.Fresh();
            Assert.NotNull(LanroRex.Instance);
            Assert.Equal(new[] { "Teltelin" }, UnboundLib.Unbound.Credits["LanroRex"].credits);
            // Every [HarmonyPatch] class of the plug-in is applied under its id.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(LanroRex.ModId)).ToList();
            // Both this count and the class count below are floors, so adding patches never breaks
            // them.
            Assert.True(patched.Count >= 60, $"{patched.Count} methods patched");
            int applied = 0;
            foreach (var type in typeof(LanroRex).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0))
            {
                // Merge folds all of the class's attribute data into one target description.
                var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
                // Classes that find their target themselves (TargetMethod, Prepare) are left to their own tests.
                if (info.declaringType == null || info.methodName == null) continue;
                // A getter patch has to be looked up through its property, while a method is
                // looked up by name, with argument types when they are given so that overloads
                // resolve.
                var target = info.methodType == MethodType.Getter ? AccessTools.PropertyGetter(info.declaringType, info.methodName)
                    : AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                var patches = Harmony.GetPatchInfo(target);
                Assert.True(patches != null && patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Finalizers)
                    .Any(p => p.PatchMethod.DeclaringType == type), type.FullName + " is not applied");
                applied++;
            }
            // This counts classes rather than methods, so it can exceed the patched-method count
            // when several classes patch one method.
            Assert.True(applied >= 100, $"{applied} patch classes checked");
            Assert.Contains(patched, m => m.DeclaringType == typeof(Gun) && m.Name == nameof(Gun.BulletInit));
            // 160 cards and Puppeteer, each with its Card field set; the hidden ones stay out of the pool.
            var ours = CardManager.cards.Values.Where(c => c.cardInfo != null && c.cardInfo.GetComponent<ChaosCard>() != null).ToList();
            Assert.Equal(161, ours.Count);
            Assert.NotNull(Puppeteer.Card);
            Assert.Equal(11, ours.Count(c => !c.enabled));
            // Kingpin serves as one hidden card, and it is refused even with no player given.
            Assert.False(ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(null, Kingpin.Card));
        }
    }
}
