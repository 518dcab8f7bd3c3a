/*
 * Wraps a few GitHub REST calls over one HttpClient whose headers are set once in the constructor:
 * finding the signed-in user, and creating, checking, locating and listing repositories. Public
 * methods parse a "repo" or "owner/repo" name, fill a missing owner with the cached login, build a
 * relative path and go through Send or SendRaw. Those serialize DataContract request types to JSON
 * and read DataContract responses back. Non-success statuses throw InvalidOperationException,
 * except a 404 that a caller asks SendRaw to return. Every call blocks on the async HTTP methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Belveza.Development.GitHub
{
  /// <summary>
  /// Minimal GitHub REST API client for repository operations needed by Sylerix-PS4-Development.
  /// </summary>
  public class GitHubClient
  {
    private const string API_BASE_URL = "https://api.github.com/";
    private const string API_VERSION = "2026-03-10";

    private readonly HttpClient m_httpClient;
    /// <summary>
    /// Filled lazily by GetAuthenticatedUserLogin and reused by every method that needs a default
    /// owner.
    /// </summary>
    private string m_authenticatedUserLogin;

    public GitHubClient(string apiToken, string apiBaseUrl = API_BASE_URL)
    {
      if (string.IsNullOrWhiteSpace(apiToken))
        throw new ArgumentException("GitHub API token must be specified.", nameof(apiToken));

      // Relative paths such as "user/repos" resolve against this address, so a custom base URL
      // with a path must end in a slash to keep that path.
      m_httpClient = new HttpClient() { BaseAddress = new Uri(apiBaseUrl) };
      m_httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
      // The token is trimmed so stray whitespace from a file or environment variable does not
      // corrupt the bearer header.
      m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken.Trim());
      m_httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SylerixPS4Development", "1.0"));
      m_httpClient.DefaultRequestHeaders.Add("X-GitHub-Api-Version", API_VERSION);
    }

    public string NewRepo(string repoName, bool publicRepository = false, bool preferSshUrl = false)
    {
      GitHubRepositoryId repoId = ParseRepositoryName(repoName);
      string currentUser = GetAuthenticatedUserLogin();
      // A bare "repo" name is created under the signed-in user.
      if (string.IsNullOrEmpty(repoId.Owner))
        repoId.Owner = currentUser;

      // The owner comparison ignores case. An owner equal to the login posts to the user endpoint,
      // and any other owner is treated as an organization, so "Tools/app" posts to
      // "orgs/Tools/repos".
      string createUrl = string.Compare(repoId.Owner, currentUser, true) == 0 ? "user/repos" : $"orgs/{Uri.EscapeDataString(repoId.Owner)}/repos";
      // The private flag is the inverse of publicRepository, so the default creates a private
      // repository.
      GitHubRepositoryResponse response = Send<GitHubRepositoryResponse>(HttpMethod.Post, createUrl, new CreateRepositoryRequest()
      {
        name = repoId.Name,
        @private = !publicRepository
      });

      return GetRepositoryUrl(response, preferSshUrl);
    }

    public bool TestRepo(string repoName)
    {
      GitHubRepositoryId repoId = ParseRepositoryName(repoName);
      if (string.IsNullOrEmpty(repoId.Owner))
        repoId.Owner = GetAuthenticatedUserLogin();

      // Passing false keeps a 404 from throwing, so a missing repository yields false while any
      // other failure still throws through EnsureSuccess.
      HttpResponseMessage response = SendRaw(HttpMethod.Get, $"repos/{Uri.EscapeDataString(repoId.Owner)}/{Uri.EscapeDataString(repoId.Name)}", null, false);
      if (response.StatusCode == HttpStatusCode.NotFound)
        return false;

      EnsureSuccess(response);
      return true;
    }

    public string GetRepositoryUrl(string repoName, bool preferSshUrl = false)
    {
      GitHubRepositoryId repoId = ParseRepositoryName(repoName);
      if (string.IsNullOrEmpty(repoId.Owner))
        repoId.Owner = GetAuthenticatedUserLogin();

      GitHubRepositoryResponse response = Send<GitHubRepositoryResponse>(HttpMethod.Get, $"repos/{Uri.EscapeDataString(repoId.Owner)}/{Uri.EscapeDataString(repoId.Name)}", null);
      return GetRepositoryUrl(response, preferSshUrl);
    }

    public string GetSshRepositoryUrl(string repoName)
    {
      return GetRepositoryUrl(repoName, true);
    }

    public IReadOnlyList<GitHubRepositoryInfo> ListRepositories(bool preferSshUrl = false)
    {
      List<GitHubRepositoryInfo> repositories = new List<GitHubRepositoryInfo>();
      int page = 1;
      // Pages of 100 are fetched in full-name order until a page comes back empty or short.
      while (true)
      {
        GitHubRepositoryResponse[] batch = Send<GitHubRepositoryResponse[]>(HttpMethod.Get, $"user/repos?per_page=100&page={page}&sort=full_name&direction=asc", null);
        if (batch == null || batch.Length == 0)
          break;

        foreach (GitHubRepositoryResponse repository in batch)
          repositories.Add(new GitHubRepositoryInfo()
          {
            Name = repository.Name,
            FullName = repository.FullName,
            HtmlUrl = repository.HtmlUrl,
            CloneUrl = repository.CloneUrl,
            SshUrl = repository.SshUrl,
            Private = repository.Private,
            DefaultUrl = GetRepositoryUrl(repository, preferSshUrl)
          });

        // With 250 repositories, pages 1 and 2 return 100 each and page 3 returns 50, which ends
        // the loop. With exactly 200, page 3 comes back empty and the earlier check ends it.
        if (batch.Length < 100)
          break;
        page++;
      }
      return repositories;
    }

    public string GetAuthenticatedUserLogin()
    {
      // After a non-empty login has been stored, later calls reuse it without another request to
      // "user".
      if (string.IsNullOrEmpty(m_authenticatedUserLogin))
      {
        GitHubUserResponse currentUser = Send<GitHubUserResponse>(HttpMethod.Get, "user", null);
        m_authenticatedUserLogin = currentUser?.Login;
        if (string.IsNullOrWhiteSpace(m_authenticatedUserLogin))
          throw new InvalidOperationException("Unable to determine authenticated GitHub user.");
      }
      return m_authenticatedUserLogin;
    }

    private T Send<T>(HttpMethod method, string relativeUrl, object payload)
    {
      HttpResponseMessage response = SendRaw(method, relativeUrl, payload);
      using System.IO.Stream responseStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
      // The serializer is built for T, so array types such as GitHubRepositoryResponse[] read a
      // JSON list.
      DataContractJsonSerializer typeSerializer = new DataContractJsonSerializer(typeof(T));
      return (T)typeSerializer.ReadObject(responseStream);
    }

    private HttpResponseMessage SendRaw(HttpMethod method, string relativeUrl, object payload, bool throwOnNotFound = true)
    {
      HttpRequestMessage request = new HttpRequestMessage(method, relativeUrl);
      if (payload != null)
      {
        MemoryStream memoryStream = new MemoryStream();
        // The payload's runtime type drives the serializer, so the DataMember names on the request
        // class become the JSON keys.
        DataContractJsonSerializer requestSerializer = new DataContractJsonSerializer(payload.GetType());
        requestSerializer.WriteObject(memoryStream, payload);
        // Rewinding is required because WriteObject leaves the position at the end, and
        // StreamContent would otherwise send an empty body.
        memoryStream.Position = 0;
        request.Content = new StreamContent(memoryStream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
      }

      HttpResponseMessage response = m_httpClient.SendAsync(request).GetAwaiter().GetResult();
      // Only a 404 is handed back unchecked, and only when the caller asked for it. Every other
      // status goes through EnsureSuccess.
      if (response.StatusCode == HttpStatusCode.NotFound && !throwOnNotFound)
        return response;

      EnsureSuccess(response);
      return response;
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
      if (response.IsSuccessStatusCode)
        return;

      string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
      // The response body is appended to the status and reason, and Trim drops the trailing space
      // when the body is empty.
      throw new InvalidOperationException($"GitHub API call failed with status {(int)response.StatusCode} ({response.ReasonPhrase}). {responseText}".Trim());
    }

    private GitHubRepositoryId ParseRepositoryName(string repoName)
    {
      if (string.IsNullOrWhiteSpace(repoName))
        throw new ArgumentException("Repository name must be specified.", nameof(repoName));

      // Backslashes count as separators and empty segments are dropped. "org\tool" gives owner
      // "org" and name "tool", "/tool/" gives just "tool", and "a/b/c" is rejected below.
      string normalized = repoName.Trim().Replace('\\', '/');
      string[] parts = normalized.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
      if (parts.Length == 1)
        return new GitHubRepositoryId(null, parts[0]);

      if (parts.Length == 2)
        return new GitHubRepositoryId(parts[0], parts[1]);

      throw new ArgumentException("Repository name must be either 'repo' or 'owner/repo'.", nameof(repoName));
    }

    /// <summary>
    /// Returns null for a null response. The SSH URL is used only when preferred and not blank,
    /// otherwise the HTTPS clone URL.
    /// </summary>
    private static string GetRepositoryUrl(GitHubRepositoryResponse response, bool preferSshUrl)
    {
      if (response == null)
        return null;
      if (preferSshUrl && !string.IsNullOrWhiteSpace(response.SshUrl))
        return response.SshUrl;
      return response.CloneUrl;
    }

    [DataContract]
    private class GitHubUserResponse
    {
      [DataMember(Name = "login")]
      public string Login { get; set; }
    }

    [DataContract]
    private class GitHubRepositoryResponse
    {
      [DataMember(Name = "name")]
      public string Name { get; set; }

      [DataMember(Name = "full_name")]
      public string FullName { get; set; }

      [DataMember(Name = "html_url")]
      public string HtmlUrl { get; set; }

      [DataMember(Name = "clone_url")]
      public string CloneUrl { get; set; }

      [DataMember(Name = "ssh_url")]
      public string SshUrl { get; set; }

      [DataMember(Name = "private")]
      public bool Private { get; set; }
    }

    [DataContract]
    private class CreateRepositoryRequest
    {
      /// <summary>
      /// The lower-case member names are matched by the DataMember names, which set the JSON keys
      /// sent to GitHub.
      /// </summary>
      [DataMember(Name = "name")]
      public string name { get; set; }

      [DataMember(Name = "private")]
      public bool @private { get; set; }
    }

    /// <summary>
    /// Owner stays settable so callers can fill in the signed-in login when the name had no owner
    /// part. Name is fixed at parse time.
    /// </summary>
    private class GitHubRepositoryId
    {
      public GitHubRepositoryId(string owner, string name)
      {
        Owner = owner;
        Name = name;
      }

      public string Owner { get; set; }
      public string Name { get; }
    }

    public class GitHubRepositoryInfo
    {
      public string Name { get; set; }
      public string FullName { get; set; }
      public string HtmlUrl { get; set; }
      public string CloneUrl { get; set; }
      public string SshUrl { get; set; }
      public bool Private { get; set; }
      /// <summary>
      /// Set from preferSshUrl in ListRepositories through the same rule as GetRepositoryUrl.
      /// </summary>
      public string DefaultUrl { get; set; }
    }
  }
}
