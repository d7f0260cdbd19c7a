/*
 * Finds installed Riot-client games, first from JSON metadata files under the common application
 * data folder and then from per-product registry subkeys. Both passes share one case-insensitive
 * set of product ids, so the registry pass only adds products the metadata missed. A product is
 * kept only when GetFriendlyRiotTitle recognises its id, and each kept product becomes a
 * DetectedGame with a derived id, a launch URI and process names from AddRiotProcessNames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using ElneTo.Common;

namespace ElneTo.Scanner
{
    public class RiotScanner : IGameScanner
    {
        public string LauncherName => "riot";

        public List<DetectedGame> ScanGames()
        {
            var games = new List<DetectedGame>();
            // Shared with ScanRiotRegistry so that a product is listed at most once across both
            // sources.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Riot Client Metadata (C:\ProgramData\Riot Games\Metadata\**\*.json)
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string metadataPath = Path.Combine(commonData, @"Riot Games\Metadata");
            if (Directory.Exists(metadataPath))
            {
                try
                {
                    // Searches every subfolder; a failure here is logged, and the registry pass
                    // still runs.
                    string[] metaFiles = Directory.GetFiles(metadataPath, "*.json", SearchOption.AllDirectories);
                    foreach (string metaFile in metaFiles)
                    {
                        try
                        {
                            string json = File.ReadAllText(metaFile);
                            var root = JsonHelper.DeserializeObject(json);
                            if (root == null) continue;

                            // If product_id is missing or null, the file name without its
                            // extension is used as the product id.
                            string product = root.TryGetValue("product_id", out var pVal) && pVal != null ? pVal.ToString() : Path.GetFileNameWithoutExtension(metaFile);
                            // A product is marked seen only after its title is recognised, so
                            // unknown ids are never recorded and are rejected again by the title
                            // check.
                            if (seen.Contains(product)) continue;

                            string title = GetFriendlyRiotTitle(product);
                            if (string.IsNullOrEmpty(title)) continue;

                            seen.Add(product);

                            string installPath = root.TryGetValue("product_install_path", out var iVal) && iVal != null ? iVal.ToString() : "";
                            var game = new DetectedGame
                            {
                                Id = "riot-" + product.ToLowerInvariant().Replace("_", "-"),
                                Title = title,
                                Launcher = "riot",
                                AppId = product,
                                InstallPath = installPath,
                                LaunchUri = $"riotclient://rso-auth/?product={product}"
                            };

                            AddRiotProcessNames(game, product);
                            games.Add(game);
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Error scanning Riot metadata: " + ex.Message);
                }
            }

            // 2. Registry Fallback
            ScanRiotRegistry(games, seen);

            Logger.Info($"Riot scan found {games.Count} games.");
            return games;
        }

        private void ScanRiotRegistry(List<DetectedGame> games, HashSet<string> seenProducts)
        {
            try
            {
                // Only this key under the 32-bit registry view of HKLM is read; if it is missing,
                // no registry games are added.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Riot Games, Inc"))
                {
                    if (key == null) return;

                    foreach (var productName in key.GetSubKeyNames())
                    {
                        // Product names are product IDs
                        if (seenProducts.Contains(productName)) continue;

                        string title = GetFriendlyRiotTitle(productName);
                        if (string.IsNullOrEmpty(title)) continue;

                        seenProducts.Add(productName);
                        using (var productKey = key.OpenSubKey(productName))
                        {
                            // If the product subkey cannot be opened, or has no Location value,
                            // InstallPath becomes an empty string.
                            object locVal = productKey?.GetValue("Location");
                            string installLoc = locVal != null ? locVal.ToString() : "";

                            var game = new DetectedGame
                            {
                                Id = "riot-" + productName.ToLowerInvariant().Replace("_", "-"),
                                Title = title,
                                Launcher = "riot",
                                AppId = productName,
                                InstallPath = installLoc,
                                LaunchUri = $"riotclient://rso-auth/?product={productName}"
                            };

                            AddRiotProcessNames(game, productName);
                            games.Add(game);
                        }
                    }
                }
            }
            catch { }
        }

        private string GetFriendlyRiotTitle(string product)
        {
            // Substring tests run in this order and the first match wins, so an id containing both
            // "valorant" and "lol" maps to the first title. Ids matching nothing return null and
            // are dropped by both callers.
            string p = product.ToLowerInvariant();
            if (p.Contains("valorant")) return "VALORANT";
            if (p.Contains("league") || p.Contains("lol")) return "League of Legends";
            if (p.Contains("bacon") || p.Contains("runeterra")) return "Legends of Runeterra";
            if (p.Contains("tft") || p.Contains("teamfight")) return "Teamfight Tactics";
            return null;
        }

        private void AddRiotProcessNames(DetectedGame game, string product)
        {
            // Uses the same order of tests as GetFriendlyRiotTitle; ids matched only by "tft" or
            // "teamfight" get no process names.
            string p = product.ToLowerInvariant();
            if (p.Contains("valorant"))
            {
                game.ProcessNames.Add("VALORANT");
                game.ProcessNames.Add("VALORANT-Win64-Shipping");
            }
            else if (p.Contains("league") || p.Contains("lol"))
            {
                game.ProcessNames.Add("LeagueClient");
                game.ProcessNames.Add("League of Legends");
            }
            else if (p.Contains("bacon") || p.Contains("runeterra"))
            {
                game.ProcessNames.Add("LoR");
            }
        }
    }
}
