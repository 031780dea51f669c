using System.Collections;
using System.Linq;
using System.Reflection;
using TopDown.Progression;
using UnityEngine;
using Xunit;
namespace TopDown.Tests
{
    public class ScratchTests
    {
        [Fact]
        public void Seeds()
        {
            using var session = new Session();
            session.Feed("0.1 enter");
            var c = Object.FindFirstObjectByType<UpgradeRewardController>();
            var roll = typeof(UpgradeRewardController).GetMethod("RollOptions", BindingFlags.NonPublic | BindingFlags.Instance);
            var opts = (IList)typeof(UpgradeRewardController).GetField("rolledOptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
            var stacks = (System.Collections.Generic.Dictionary<UpgradeType,int>)typeof(UpgradeRewardController).GetField("appliedStacks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c);
            string s = "";
            for (int seed = 1; seed < 15; seed++) { UnityEngine.Random.InitState(seed); roll.Invoke(c, null); s += seed + ": " + string.Join(",", opts.Cast<UpgradeRewardController.UpgradeDefinition>().Select(d => d.Type)) + "\n"; }
            stacks[UpgradeType.MoveSpeed] = 1;
            s += "after\n";
            for (int seed = 1; seed < 15; seed++) { UnityEngine.Random.InitState(seed); roll.Invoke(c, null); s += seed + ": " + string.Join(",", opts.Cast<UpgradeRewardController.UpgradeDefinition>().Select(d => d.Type)) + "\n"; }
            System.IO.File.WriteAllText("/tmp/seeds.txt", s);
        }
    }
}
