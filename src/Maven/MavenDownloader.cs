using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Belveza.Development.Maven
{
	/// <summary>
	/// Fetches artifacts from Maven Central synchronously; every network call blocks on
	/// GetAwaiter().GetResult(), so callers should not run it on a thread that must stay
	/// responsive.
	/// </summary>
	public class MavenDownloader
	{
		/// <summary>
		/// The search query, with {0} for the group. The search returns at most 200 jar documents
		/// for a group; artifacts beyond that page are never listed.
		/// </summary>
		public string SearchUrl { get; set; } = "https://search.maven.org/solrsearch/select?q=g:%22{0}%22&fq=p:jar&rows=200&wt=json";

		/// <summary>
		/// The address of the Maven repository, without a trailing slash.
		/// </summary>
		public string RepositoryUrl { get; set; } = "https://repo1.maven.org/maven2";
		private readonly HttpClient client;

		public MavenDownloader() : this(new HttpClient())
		{
		}

		// Cache for effective POMs (properties / dependencyManagement / dependencies of
		// groupId:artifactId:version, including values inherited from the parent POM).
		private readonly Dictionary<string, PomInfo> m_pomCache = new Dictionary<string, PomInfo>(StringComparer.OrdinalIgnoreCase);

		public MavenDownloader(HttpClient client)
		{
			this.client = client ?? throw new ArgumentNullException(nameof(client));
			// Setting Timeout on a client that has already sent a request throws, so a shared
			// client passed in must be fresh.
			this.client.Timeout = TimeSpan.FromMinutes(5);

			// Only adds a User-Agent when the caller supplied none, leaving a caller-chosen header
			// untouched.
			if (!this.client.DefaultRequestHeaders.UserAgent.Any())
				this.client.DefaultRequestHeaders.UserAgent.ParseAdd("Belveza.MavenDownloader/1.0");
		}

		public string[] GetComponents(string groupName)
		{
			if (string.IsNullOrWhiteSpace(groupName)) throw new ArgumentException("A Maven group is required.", nameof(groupName));
			// The group is URL-escaped and placed inside the quoted g:"..." filter, so dots and
			// other characters match literally.
			using (JsonDocument document = JsonDocument.Parse(client.GetStringAsync(string.Format(SearchUrl, Uri.EscapeDataString(groupName))).GetAwaiter().GetResult()))
			{
				return document.RootElement.GetProperty("response").GetProperty("docs").EnumerateArray()
					.Select(x => x.GetProperty("a").GetString())
					.Where(x => !string.IsNullOrEmpty(x))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderBy(x => x)
					.ToArray();
			}
		}
		public string GetComponentFileUrl(string groupName, string artifactId)
		{
			if (string.IsNullOrWhiteSpace(groupName) || string.IsNullOrWhiteSpace(artifactId))
				return null;

			using (JsonDocument document = JsonDocument.Parse(client.GetStringAsync(string.Format(SearchUrl, Uri.EscapeDataString(groupName))).GetAwaiter().GetResult()))
			{
				// Only the first search document with a matching artifact id is used; with
				// rows=200 a missing document means null, not an error.
				var doc = document.RootElement.GetProperty("response").GetProperty("docs").EnumerateArray()
					.FirstOrDefault(x => string.Equals(x.GetProperty("a").GetString(), artifactId, StringComparison.OrdinalIgnoreCase));

				// FirstOrDefault on a JsonElement sequence yields default(JsonElement), whose
				// ValueKind is Undefined, which is how "not found" is detected.
				if (doc.ValueKind == JsonValueKind.Undefined)
					return null;

				// Takes the search service's latestVersion as is, so pre-release versions are not
				// filtered here, unlike GetLatestVersion.
				var latestVersion = doc.GetProperty("latestVersion").GetString();
				return GetJarUrl(groupName, artifactId, latestVersion);
			}
		}

		public void Update(string dirName)
		{
			string config = Path.Combine(dirName, "mvn.artifacts.txt");
			if (!Directory.Exists(dirName)) throw new DirectoryNotFoundException(dirName);
			if (!File.Exists(config)) throw new FileNotFoundException("Maven artifact list not found.", config);

			// Each non-empty line is "group" or "group, artifact, artifact, ..."; duplicate lines
			// are processed once, compared without case.
			foreach (string rule in File.ReadAllLines(config).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
			{
				string[] parts = rule.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
				string group = parts[0];
				// A line with only a group downloads every artifact the search lists for it.
				string[] artifacts = parts.Length > 1 ? parts.Skip(1).ToArray() : this.GetComponents(group);

				foreach (string artifact in artifacts.Distinct(StringComparer.OrdinalIgnoreCase))
					Download(dirName, group, artifact);
			}
		}

		private void Download(string directory, string group, string artifact)
		{
			string url = GetComponentFileUrl(group, artifact);
			if (url == null) return;

			// The file name comes from the URL path, e.g. ".../guava/33.0/guava-33.0.jar" gives
			// "guava-33.0.jar".
			string file = Path.GetFileName(new Uri(url).LocalPath);
			string target = Path.Combine(directory, file);
			string temp = target + ".download";

			// Writing to a ".download" file first keeps a failed or partial download from
			// replacing an existing jar.
			File.WriteAllBytes(temp, client.GetByteArrayAsync(url).GetAwaiter().GetResult());
			if (File.Exists(target)) File.Delete(target);
			File.Move(temp, target);
			// Passing null for the log means removals here are not reported.
			RemoveOtherVersions(directory, artifact, file, null);
		}

		/// <summary>
		/// Queries Maven Central's metadata service (repo1.maven.org) for the versions of an artifact.
		/// Maven Central's maven-metadata.xml is used as the machine readable source. Versions are
		/// returned in reverse version order, i.e. the first element is the latest available version.
		/// </summary>
		public string[] GetVersions(string groupId, string artifactId)
		{
			if (string.IsNullOrWhiteSpace(groupId)) throw new ArgumentException("GroupId is required.", nameof(groupId));
			if (string.IsNullOrWhiteSpace(artifactId)) throw new ArgumentException("ArtifactId is required.", nameof(artifactId));

			// Group dots become path segments, e.g. "org.slf4j" and "slf4j-api" give
			// ".../org/slf4j/slf4j-api/maven-metadata.xml".
			string metadataUrl = $"{RepositoryUrl}/{groupId.Trim().Replace('.', '/')}/{artifactId.Trim()}/maven-metadata.xml";

			string xml;
			try
			{
				xml = client.GetStringAsync(metadataUrl).GetAwaiter().GetResult();
			}
			catch (HttpRequestException ex)
			{
				throw new InvalidOperationException(
					$"Artifact '{groupId}:{artifactId}' was not found on Maven Central (mvnrepository.com).", ex);
			}

			XDocument doc = XDocument.Parse(xml);

			// Descendants("version") matches by local name without namespace, so it works only
			// while metadata is unqualified; it also picks up a <version> element outside
			// <versions> if present.
			string[] versions = doc.Descendants("version")
				.Select(e => e.Value.Trim())
				.Where(v => v.Length > 0)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderByDescending(v => v, MavenVersionComparer.Instance)
				.ToArray();

			return versions;
		}

		/// <summary>
		/// Returns the latest version of an artifact. When <paramref name="allowBeta"/> is false,
		/// pre-release versions (alpha/beta/RC/snapshot/...) are ignored.
		/// </summary>
		public string GetLatestVersion(string groupId, string artifactId, bool allowBeta)
		{
			string[] versions = GetVersions(groupId, artifactId);
			if (!allowBeta)
				versions = versions.Where(v => !IsPreRelease(v)).ToArray();

			// Null when no version is left, e.g. when every version is a pre-release and allowBeta
			// is false.
			return versions.FirstOrDefault();
		}

		private static readonly string[] s_preReleaseTokens = new[]
		{
			"alpha", "beta", "rc", "cr", "snapshot", "preview", "dev", "ea"
		};

		/// <summary>
		/// Returns true when the version looks like a pre-release (alpha, beta, RC, CR, M, snapshot, preview, dev, ea, ...).
		/// </summary>
		public static bool IsPreRelease(string version)
		{
			if (string.IsNullOrWhiteSpace(version)) return false;

			// Splitting on separators lets "1.0-RC1" yield "RC1" and "2.0.M2" yield "M2", while
			// digit-led tokens like "1final" count as release parts.
			var tokens = version.Split(new[] { '.', '-', '_', '+' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var rawToken in tokens)
			{
				string lower = rawToken.ToLowerInvariant();

				// Split a token like "RC1" or "M1" into a letter prefix and a version suffix.
				string prefix = new string(lower.TakeWhile(char.IsLetter).ToArray());
				string suffix = lower.Substring(prefix.Length);

				// Token without leading letters -> part of the release version itself.
				if (prefix.Length == 0)
					continue;

				// Matches by prefix only, so "beta2", "rc" and "SNAPSHOT" all qualify, but a token
				// such as "develop" does not because its prefix is the whole word.
				if (s_preReleaseTokens.Contains(prefix))
					return true;

				// "M" denotes a milestone release; it is only a pre-release when followed by a number (M1, M2, ...).
				if (prefix == "m" && suffix.Length > 0 && suffix.All(char.IsDigit))
					return true;
			}

			return false;
		}


		/// <summary>
		/// A dependency declaration as it appears in a POM, before property/management resolution.
		/// </summary>
		private class PomDependency
		{
			public string GroupId { get; set; }
			public string ArtifactId { get; set; }
			public string Version { get; set; }
			public string Scope { get; set; }
			public string Type { get; set; }
			public bool Optional { get; set; }
			public HashSet<string> Exclusions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The effective metadata of a POM: the default properties (including values inherited from the
		/// parent POM), effective dependencyManagement entries and the effective dependencies.
		/// </summary>
		private class PomInfo
		{
			public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
			public Dictionary<string, PomDependency> DependencyManagement { get; } = new Dictionary<string, PomDependency>(StringComparer.OrdinalIgnoreCase);
			public List<PomDependency> Dependencies { get; } = new List<PomDependency>();
		}

		/// <summary>
		/// Returns the download (jar) URL for a specific artifact version.
		/// </summary>
		public string GetJarUrl(string groupId, string artifactId, string version)
		{
			return $"{RepositoryUrl}/{groupId.Trim().Replace('.', '/')}/{artifactId.Trim()}/{version.Trim()}/{artifactId.Trim()}-{version.Trim()}.jar";
		}

		/// <summary>
		/// Resolves the full (transitive) dependency tree of an artifact.
		/// Only 'compile' and 'runtime' scoped dependencies are followed; test/provided/optional
		/// dependencies are ignored. When two versions of the same artifact are encountered, the
		/// first (nearest to the root) one wins.
		/// </summary>
		public List<MavenArtifactRef> ResolveDependencyTree(string groupId, string artifactId, string version, bool allowBeta, Action<string> log = null)
		{
			// Keyed by group:artifact, so the first version seen, breadth-first and therefore
			// nearest the root, wins.
			var artifacts = new Dictionary<string, MavenArtifactRef>(StringComparer.OrdinalIgnoreCase);
			var queue = new Queue<(string group, string artifact, string version, HashSet<string> exclusions)>();
			queue.Enqueue((groupId, artifactId, version, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));

			while (queue.Count > 0)
			{
				var (g, a, v, exclusions) = queue.Dequeue();
				string key = $"{g}:{a}";
				// A key already resolved is skipped even if it was queued twice before either was
				// dequeued.
				if (artifacts.ContainsKey(key)) continue;

				// A version that is neither given nor managed is the latest one the repository has.
				if (string.IsNullOrWhiteSpace(v))
				{
					try
					{
						v = GetLatestVersion(g, a, allowBeta);
					}
					catch (InvalidOperationException)
					{
						v = null;
					}
				}

				if (string.IsNullOrWhiteSpace(v))
				{
					log?.Invoke($"Skipping {key}: no version could be resolved.");
					continue;
				}

				// The artifact is recorded before its POM is read, so it is returned even when its
				// dependencies cannot be followed.
				artifacts[key] = new MavenArtifactRef(g, a, v);
				log?.Invoke($"Resolved {key}:{v}");

				PomInfo pom;
				try
				{
					pom = GetEffectivePom(g, a, v);
				}
				catch (Exception ex)
				{
					log?.Invoke($"Could not read POM for {key}:{v} ({ex.Message}); its dependencies were not followed.");
					continue;
				}

				foreach (var dependency in pom.Dependencies)
				{
					if (dependency.Optional) continue;
					// Scope is never null here because GetEffectivePom defaults it to "compile".
					if (!string.Equals(dependency.Scope, "compile", StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(dependency.Scope, "runtime", StringComparison.OrdinalIgnoreCase))
						continue;
					if (!string.IsNullOrEmpty(dependency.Type) && !string.Equals(dependency.Type, "jar", StringComparison.OrdinalIgnoreCase))
						continue;

					string depKey = $"{dependency.GroupId}:{dependency.ArtifactId}";
					// Exclusions accumulate down each path: a child inherits all exclusions of its
					// ancestors plus its own.
					if (exclusions.Contains(depKey) || exclusions.Contains($"{dependency.GroupId}:*") || exclusions.Contains("*:*"))
						continue;

					if (artifacts.ContainsKey(depKey))
						continue;

					var childExclusions = new HashSet<string>(exclusions, StringComparer.OrdinalIgnoreCase);
					foreach (var ex in dependency.Exclusions)
						childExclusions.Add(ex);

					queue.Enqueue((dependency.GroupId, dependency.ArtifactId, dependency.Version, childExclusions));
				}
			}

			return artifacts.Values.ToList();
		}

		/// <summary>
		/// Downloads all given artifacts into <paramref name="targetDir"/>.
		/// Existing versions of the same artifact are removed after a successful download.
		/// </summary>
		public MavenDownloadResult DownloadArtifacts(IEnumerable<MavenArtifactRef> artifacts, string targetDir, bool removeOldVersions = true, Action<string> log = null)
		{
			if (string.IsNullOrWhiteSpace(targetDir)) throw new ArgumentException("Target directory is required.", nameof(targetDir));
			Directory.CreateDirectory(targetDir);

			var result = new MavenDownloadResult();

			foreach (var artifact in artifacts)
			{
				// Targets exactly artifactId-version.jar, matching the name GetJarUrl builds.
				string fileName = $"{artifact.ArtifactId}-{artifact.Version}.jar";
				string target = Path.Combine(targetDir, fileName);

				try
				{
					log?.Invoke($"Downloading {fileName} ...");
					string url = GetJarUrl(artifact.GroupId, artifact.ArtifactId, artifact.Version);
					byte[] content = client.GetByteArrayAsync(url).GetAwaiter().GetResult();

					string temp = target + ".download";
					File.WriteAllBytes(temp, content);
					if (File.Exists(target)) File.Delete(target);
					File.Move(temp, target);

					result.Downloaded.Add(artifact);
				}
				catch (Exception ex)
				{
					log?.Invoke($"Failed to download {fileName}: {ex.Message}");
					result.Failed.Add(artifact);
					// A failed download skips old-version removal so an existing older jar stays
					// usable.
					continue;
				}

				if (removeOldVersions)
					result.Removed.AddRange(RemoveOtherVersions(targetDir, artifact.ArtifactId, fileName, log));
			}

			return result;
		}

		/// <summary>
		/// Deletes every artifactId-&lt;digit&gt;*.jar in the directory except keepFileName; delete
		/// failures are logged and not counted as removed.
		/// </summary>
		private static IEnumerable<string> RemoveOtherVersions(string directory, string artifactId, string keepFileName, Action<string> log)
		{
			var removed = new List<string>();
			string prefix = artifactId + "-";

			foreach (string existing in Directory.EnumerateFiles(directory, prefix + "*.jar"))
			{
				string name = Path.GetFileName(existing);
				if (name.Equals(keepFileName, StringComparison.OrdinalIgnoreCase))
					continue;

				// Only consider files that start with '<artifactId>-<version>' (so that e.g.
				// 'plexus-classworlds-2.5.jar' is not deleted when 'plexus.jar' is downloaded).
				string rest = name.Substring(prefix.Length);
				// The version after "artifactId-" must start with a digit, so
				// "plexus-utils-3.0.jar" is kept when "plexus" is processed.
				if (rest.Length == 0 || !char.IsDigit(rest[0]))
					continue;

				try
				{
					File.Delete(existing);
					removed.Add(name);
					log?.Invoke($"Removed deprecated: {name}");
				}
				catch (Exception ex)
				{
					log?.Invoke($"Could not remove {name}: {ex.Message}");
				}
			}

			return removed;
		}

		/// <summary>
		/// Returns the effective POM of an artifact: default properties (inherited from parent POMs),
		/// effective dependencyManagement entries and the effective dependencies.
		/// Parent POMs are followed, properties are substituted and dependency management imports
		/// (e.g. jackson-bom) are resolved. Results are cached.
		/// </summary>
		private PomInfo GetEffectivePom(string groupId, string artifactId, string version)
		{
			string cacheKey = $"{groupId}:{artifactId}:{version}";
			if (m_pomCache.TryGetValue(cacheKey, out PomInfo cached))
				return cached;

			// Stored early so that circular parent/import references do not loop forever.
			var info = new PomInfo();
			// Recursive calls for the same coordinates get this partly filled entry, which breaks
			// cycles but yields incomplete data for that caller.
			m_pomCache[cacheKey] = info;

			string pomUrl = $"{RepositoryUrl}/{groupId.Replace('.', '/')}/{artifactId}/{version}/{artifactId}-{version}.pom";
			// A network or parse failure here leaves the empty entry in the cache, so later
			// lookups return a POM with no dependencies instead of retrying.
			string xml = client.GetStringAsync(pomUrl).GetAwaiter().GetResult();
			XElement project = XDocument.Parse(xml).Root;
			XNamespace ns = project.GetDefaultNamespace();

			// Parent POM first: properties and dependencyManagement are inherited from it.
			XElement parent = project.Element(ns + "parent");
			if (parent != null)
			{
				string parentGroup = parent.Element(ns + "groupId")?.Value?.Trim();
				string parentArtifact = parent.Element(ns + "artifactId")?.Value?.Trim();
				string parentVersion = parent.Element(ns + "version")?.Value?.Trim();

				if (!string.IsNullOrEmpty(parentGroup) && !string.IsNullOrEmpty(parentArtifact) && !string.IsNullOrEmpty(parentVersion))
				{
					try
					{
						PomInfo parentPom = GetEffectivePom(parentGroup, parentArtifact, parentVersion);
						foreach (var kvp in parentPom.Properties)
							info.Properties[kvp.Key] = kvp.Value;
						foreach (var kvp in parentPom.DependencyManagement)
							info.DependencyManagement[kvp.Key] = kvp.Value;
					}
					catch
					{
						// The parent POM is not always available on Central; our own <properties>
						// below still provide the most important values.
					}
				}
			}

			// Implicit properties derived from the current POM's own coordinates.
			info.Properties["project.version"] = version;
			info.Properties["project.groupId"] = groupId;
			info.Properties["project.artifactId"] = artifactId;
			// Set after the parent copy so a parent's project.* values never leak into the child.
			info.Properties["pom.version"] = version;

			// Own properties override the ones inherited from the parent.
			XElement ownProperties = project.Element(ns + "properties");
			if (ownProperties != null)
			{
				foreach (XElement prop in ownProperties.Elements())
					info.Properties[prop.Name.LocalName] = prop.Value?.Trim() ?? "";
			}

			// Properties may reference other properties (directly or indirectly).
			ResolvePropertiesInPlace(info.Properties);

			// Effective dependencyManagement (own entries win over the parent's; imports are expanded).
			XElement ownManagement = project.Element(ns + "dependencyManagement")?.Element(ns + "dependencies");
			if (ownManagement != null)
			{
				foreach (XElement dep in ownManagement.Elements(ns + "dependency"))
				{
					string manGroup = ResolveValue(dep.Element(ns + "groupId")?.Value?.Trim(), info.Properties);
					string manArtifact = ResolveValue(dep.Element(ns + "artifactId")?.Value?.Trim(), info.Properties);
					string manVersion = ResolveValue(dep.Element(ns + "version")?.Value?.Trim(), info.Properties);
					string manScope = dep.Element(ns + "scope")?.Value?.Trim();
					string manType = dep.Element(ns + "type")?.Value?.Trim();

					if (string.IsNullOrEmpty(manGroup) || string.IsNullOrEmpty(manArtifact))
						continue;

					// 'import'-scoped BOMs (e.g. jackson-bom) contribute their own dependencyManagement entries.
					if (string.Equals(manScope, "import", StringComparison.OrdinalIgnoreCase) && string.Equals(manType, "pom", StringComparison.OrdinalIgnoreCase))
					{
						if (!string.IsNullOrEmpty(manVersion))
						{
							try
							{
								PomInfo bom = GetEffectivePom(manGroup, manArtifact, manVersion);
								foreach (var kvp in bom.DependencyManagement)
									if (!info.DependencyManagement.ContainsKey(kvp.Key))
										info.DependencyManagement[kvp.Key] = kvp.Value;
							}
							catch
							{
								// A missing/unreachable BOM is not fatal for resolving dependencies.
							}
						}
						// The import entry itself is not added as a managed dependency.
						continue;
					}

					info.DependencyManagement[$"{manGroup}:{manArtifact}"] = new PomDependency
					{
						GroupId = manGroup,
						ArtifactId = manArtifact,
						Version = manVersion,
						Scope = manScope,
						Type = manType
					};
				}
			}

			// Effective dependencies: plain dependencies as listed, with gaps filled from
			// dependencyManagement (own management entries win over the parent's).
			XElement ownDependencies = project.Element(ns + "dependencies");
			if (ownDependencies != null)
			{
				foreach (XElement dep in ownDependencies.Elements(ns + "dependency"))
				{
					string depGroup = ResolveValue(dep.Element(ns + "groupId")?.Value?.Trim(), info.Properties);
					string depArtifact = ResolveValue(dep.Element(ns + "artifactId")?.Value?.Trim(), info.Properties);
					string depVersion = ResolveValue(dep.Element(ns + "version")?.Value?.Trim(), info.Properties);
					string depScope = ResolveValue(dep.Element(ns + "scope")?.Value?.Trim(), info.Properties);
					string depType = dep.Element(ns + "type")?.Value?.Trim();
					string depOptional = dep.Element(ns + "optional")?.Value?.Trim();

					if (string.IsNullOrEmpty(depGroup) || string.IsNullOrEmpty(depArtifact))
						continue;

					// Management only fills a missing version or scope; an explicit value in the
					// dependency always wins.
					if (info.DependencyManagement.TryGetValue($"{depGroup}:{depArtifact}", out PomDependency management))
					{
						if (string.IsNullOrEmpty(depVersion)) depVersion = management.Version;
						if (string.IsNullOrEmpty(depScope)) depScope = management.Scope;
					}

					var pomDep = new PomDependency
					{
						GroupId = depGroup,
						ArtifactId = depArtifact,
						Version = depVersion,
						Scope = string.IsNullOrEmpty(depScope) ? "compile" : depScope,
						Type = depType,
						Optional = string.Equals(depOptional, "true", StringComparison.OrdinalIgnoreCase)
					};

					XElement exclusions = dep.Element(ns + "exclusions");
					if (exclusions != null)
					{
						foreach (XElement excl in exclusions.Elements(ns + "exclusion"))
						{
							string exGroup = excl.Element(ns + "groupId")?.Value?.Trim();
							string exArtifact = excl.Element(ns + "artifactId")?.Value?.Trim();
							// A missing group or artifact in an exclusion becomes "*", matching
							// the wildcard checks during resolution.
							pomDep.Exclusions.Add((string.IsNullOrEmpty(exGroup) ? "*" : exGroup) + ":" + (string.IsNullOrEmpty(exArtifact) ? "*" : exArtifact));
						}
					}

					info.Dependencies.Add(pomDep);
				}
			}

			m_pomCache[cacheKey] = info;
			return info;
		}

		/// <summary>
		/// Iteratively substitutes ${name} references inside the property values themselves.
		/// Unresolved references are kept as-is.
		/// </summary>
		private static void ResolvePropertiesInPlace(Dictionary<string, string> properties)
		{
			// At most 5 passes; chains deeper than that, or cycles, stay partly unresolved instead
			// of looping.
			for (int pass = 0; pass < 5; pass++)
			{
				bool changed = false;
				foreach (string key in properties.Keys.ToList())
				{
					string resolved = ResolveValue(properties[key], properties);
					if (!string.Equals(resolved, properties[key], StringComparison.Ordinal))
					{
						properties[key] = resolved;
						changed = true;
					}
				}

				if (!changed)
					break;
			}
		}

		/// <summary>
		/// Substitutes ${name} references in a value using the given properties.
		/// Unresolved references are kept as-is.
		/// </summary>
		private static string ResolveValue(string raw, Dictionary<string, string> properties)
		{
			if (string.IsNullOrEmpty(raw))
				return raw;

			string current = raw;
			// Up to 5 substitution rounds, e.g. "${a}" with a="${b}", b="1.0" becomes "1.0" after
			// two rounds.
			for (int pass = 0; pass < 5; pass++)
			{
				string next = Regex.Replace(current, @"\$\{([^}]+)\}", match =>
				{
					string propName = match.Groups[1].Value;
					// Unknown names keep their "${name}" text, which stops the loop once nothing
					// changes.
					return properties.TryGetValue(propName, out string propValue) ? propValue : match.Value;
				});

				if (string.Equals(next, current, StringComparison.Ordinal))
					break;

				current = next;
			}

			return current;
		}

		/// <summary>
		/// Compares version strings segment by segment (numeric segments are compared numerically,
		/// text segments are compared ordinal-ignore-case). Used to order maven-metadata versions.
		/// </summary>
		private sealed class MavenVersionComparer : IComparer<string>
		{
			public static readonly MavenVersionComparer Instance = new MavenVersionComparer();

			public int Compare(string x, string y)
			{
				string[] xs = Tokenize(x);
				string[] ys = Tokenize(y);

				int max = Math.Max(xs.Length, ys.Length);
				for (int k = 0; k < max; k++)
				{
					string a = k < xs.Length ? xs[k] : "";
					string b = k < ys.Length ? ys[k] : "";

					// Two numeric segments compare as numbers, so "1.10" sorts above "1.9";
					// numbers over int range fall back to text comparison.
					if (int.TryParse(a, out int ia) && int.TryParse(b, out int ib))
					{
						int cmp = ia.CompareTo(ib);
						if (cmp != 0) return cmp;
					}
					else
					{
						// Mixed segments compare as text, and a missing segment is "", so "1.0"
						// sorts below "1.0.1" and below "1.0-beta".
						int cmp = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
						if (cmp != 0) return cmp;
					}
				}

				return 0;
			}

			/// <summary>
			/// Uses the same separators as IsPreRelease so both see identical segments.
			/// </summary>
			private static string[] Tokenize(string v) => (v ?? "").Split(new[] { '.', '-', '_', '+' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
