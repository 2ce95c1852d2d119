// Stand-in for the game's server: the tutorial's command (complete_onboarding_step). The step is
// booked among the player's completed steps; the rewards the client gave itself (named by id) and the
// reward containers it asks for are booked in the player's state: a card container adds the card
// (answered in "addedcards", the records the client takes), a plain reward its currency, feeder cards
// and wildcards their counts. The step's rewards are read from its config file
// (data/configs/Onboarding.<step>/<id>.json, its "_with" parts). A pack an active tutorial step guides
// the player to buy holds the cards its step names. No game rule is computed here.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public partial class Server
    {
        private void RegisterOnboarding()
        {
            Commands["complete_onboarding_step"] = CompleteOnboardingStep;
        }

        /// <summary>
        /// complete_onboarding_step {onboarding_step, rewards, reward_containers}: answers
        /// {addedcards, completeonboardingrewardcontainers}.
        /// </summary>
        private JObject CompleteOnboardingStep(JObject args, JObject state)
        {
            string id = (string)args["onboarding_step"];
            JArray done = List(state, "onboardingSteps");
            var added = new JArray();
            var containers = new JArray();
            if (done.Any(x => (string)x == id))
                return new JObject { ["addedcards"] = added, ["completeonboardingrewardcontainers"] = containers };
            done.Add(id);

            JObject step = StepConfig(id);
            foreach (string reward in (args["rewards"] as JArray ?? new JArray()).Select(x => (string)x))
                GiveCurrency(state, WithId(step, reward), 1);
            foreach (string name in (args["reward_containers"] as JArray ?? new JArray()).Select(x => (string)x))
            {
                JObject container = WithId(step, name);
                if (container == null)
                    continue;
                containers.Add(name);
                int quantity = (int?)container["quantity"] ?? 1;
                switch ((string)container["type"])
                {
                    case "Card":
                        for (int i = 0; i < quantity; i++)
                            added.Add(AddCard(state, (string)container["card"]));
                        break;
                    case "Reward":
                        GiveCurrency(state, WithId(step, (string)container["basicReward"]), quantity);
                        break;
                    case "FeederCard":
                        Count(state, "feederCards", (string)container["feederCard"], quantity);
                        break;
                    case "Wildcard":
                        Count(state, "wildcards", (string)container["wildcard"], quantity);
                        break;
                }
            }
            return new JObject { ["addedcards"] = added, ["completeonboardingrewardcontainers"] = containers };
        }

        /// <summary>
        /// The cards of the tutorial's pack: an active pack step that guides the player to this
        /// pack (data/configs/Onboarding.BuyCards*/, "pack" and "cardsInPack"), the first in the
        /// steps' order; null when no such step is active. A step is active when it is not done and
        /// is a start step (data/managers/OnboardingManager.json, "steps") or a follow-on of a done
        /// step.
        /// </summary>
        private string[] TutorialPack(string pack, JObject state)
        {
            var done = (state["onboardingSteps"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
            var active = JObject.Parse(File.ReadAllText(Path.Combine(DataDir, "managers", "OnboardingManager.json")))["steps"]
                .Concat(done.SelectMany(x => StepConfig(x)?["followOnSteps"] as JArray ?? new JArray())).Select(x => (string)x).ToList();
            return Directory.GetDirectories(Path.Combine(DataDir, "configs"), "Onboarding.BuyCards*").OrderBy(x => x)
                .SelectMany(x => Directory.GetFiles(x, "*.json")).Where(x => !done.Contains(Path.GetFileNameWithoutExtension(x)) && active.Contains(Path.GetFileNameWithoutExtension(x)))
                .Select(x => JObject.Parse(File.ReadAllText(x))).Where(x => (string)x["pack"] == pack)
                .Select(x => (x["cardsInPack"] as JArray ?? new JArray()).Select(c => (string)c).ToArray()).FirstOrDefault();
        }

        /// <summary>A step's config file, whichever step type's folder holds it, or null.</summary>
        private JObject StepConfig(string id)
        {
            foreach (string dir in Directory.GetDirectories(Path.Combine(DataDir, "configs"), "Onboarding.*"))
            {
                string file = Path.Combine(dir, id + ".json");
                if (File.Exists(file))
                    return JObject.Parse(File.ReadAllText(file));
            }
            return null;
        }
    }
}
