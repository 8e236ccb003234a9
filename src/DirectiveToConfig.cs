/*
 * Registers Variant as Live in the shared game config.
 */
using Melvezo;

public class DirectiveToConfig {
    public static void Apply() {
        Config config = GameSystem.Config;

        config.Add("Variant", "Live");
    }
}
