/*
 * A modal dialog for building one backup destination and adding it to a job. The user picks a
 * transport from a row of tiles, and ApplyKind relabels and shows or hides the fields to suit it.
 * Sign-in can replace the typed secret with an OAuth credential, and Test sends the collected
 * settings to the backup service. The last test result is kept together with a fingerprint of the
 * settings that produced it. Save uses that pair to warn only while a failed test still describes
 * exactly what is being saved. After a successful save, an off-site destination can trigger an
 * offer to turn on archive encryption.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriTo.App.Services;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Destinations.OAuth;
using Microsoft.Win32;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Adding a destination. A modal over the backup, with a panel for the transport:
/// media that cannot be overwritten is what stops ransomware taking the backups too.
/// </summary>
public partial class AddDestinationDialog : ModalWindow
{
	private readonly MainViewModel _model;
	private readonly JobDto _job;
	/// <summary>
	/// Starts as the enum's default value. BuildTiles pre-checks the tile for that value, and
	/// ApplyKind lays out the fields for it.
	/// </summary>
	private DestinationKind _kind;
	/// <summary>
	/// Set only by a successful sign-in and cleared by every ApplyKind. While it is set, its JSON
	/// replaces the typed password as the destination's secret in Collect.
	/// </summary>
	private CloudCredential? _credential;
	/// <summary>
	/// The most recent test result. It is null when no test has run or when ClearTestResult has
	/// discarded a stale one.
	/// </summary>
	private DestinationTestResultDto? _tested;

	/// <summary>Settings and credential exactly as the user left them when Test last ran.</summary>
	private string _testedFingerprint = "";

	/// <summary>
	/// InitializeComponent must run first, because BuildTiles fills TilePanel and uses
	/// FindResource. ApplyKind then sets the labels for the starting kind.
	/// </summary>
	public AddDestinationDialog(MainViewModel model, JobDto job)
	{
		_model = model;
		_job = job;
		InitializeComponent();
		BuildTiles();
		ApplyKind();
		// A new destination starts untested; retyping the secret afterwards
		// must invalidate the result that was there.
		SecretBox.PasswordChanged += OnSettingsEdited;
	}

	/// <summary>
	/// Adds one radio tile per enum value, in the order GetValues returns them. The shared
	/// GroupName keeps exactly one tile checked, and Tag records the kind each tile stands for.
	/// </summary>
	private void BuildTiles()
	{
		foreach (var kind in Enum.GetValues<DestinationKind>())
		{
			// IsChecked is set before the Checked handler is attached, so pre-checking the
			// starting tile does not run ApplyKind or clear anything.
			var tile = new RadioButton
			{
				GroupName = "Destination",
				Style = (Style)FindResource("DestinationTile"),
				Tag = kind,
				IsChecked = kind == _kind
			};
			var inner = new StackPanel();
			inner.Children.Add(new Border
			{
				Width = 34,
				Height = 22,
				CornerRadius = new CornerRadius(4),
				Background = (Brush)FindResource("AccentTint"),
				HorizontalAlignment = HorizontalAlignment.Center,
				Child = new TextBlock
				{
					Text = DestinationFactory.Badge(kind),
					FontSize = 10,
					FontWeight = FontWeights.Bold,
					Foreground = (Brush)FindResource("Accent"),
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}
			});
			inner.Children.Add(new TextBlock
			{
				Text = new DestinationDto { Kind = kind }.DisplayName,
				FontSize = 11,
				FontWeight = FontWeights.SemiBold,
				Foreground = (Brush)FindResource("Ink700"),
				TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 6, 0, 0)
			});
			tile.Content = inner;
			// Each iteration has its own loop variable, so every tile's handler sets its own kind.
			// Any test result on screen described the previous transport, so it is dropped.
			tile.Checked += (_, _) =>
			{
				_kind = kind;
				ApplyKind();
				ClearTestResult();
			};
			TilePanel.Children.Add(tile);
		}
	}

	private void ApplyKind()
	{
		// ApplyKind can be reached before the named elements exist, and then it does nothing.
		if (Field1Label is null) return;
		// Each arm gives the first field's label, its hint, the second field's label and the
		// secret's label. The discard arm covers every kind not listed.
		var (field1, hint1, field2, secret) = _kind switch
		{
			DestinationKind.LocalFolder => ("Folder path (local disk or mapped drive)",
				"For example D:\\Backups\\CRM. The service account must be able to write there.",
				"Subfolder per job (optional)", "Not used"),
			DestinationKind.NetworkShare => ("UNC path", "For example \\\\NAS01\\backups\\CRM. The agent runs as LocalSystem, so supply credentials below.",
				"User (DOMAIN\\user)", "Password"),
			DestinationKind.Ftp => ("Host URL", "sftp://host/path, ftps://host/path or ftp://host/path — the scheme picks the transport.",
				"User", "Password"),
			DestinationKind.AmazonS3 => ("Bucket / prefix", "s3://bucket/prefix. Leave the key blank to use the EC2 instance role instead of a static key.",
				"Access key ID", "Secret access key"),
			DestinationKind.S3Compatible => ("Endpoint URL / bucket", "https://s3.wasabisys.com/bucket/prefix — works with Wasabi, MinIO, Ceph, R2 and Storj.",
				"Access key ID", "Secret access key"),
			DestinationKind.BackblazeB2 => ("Bucket / prefix", "b2://bucket/prefix, using the Backblaze S3-compatible endpoint.",
				"Key ID", "Application key"),
			DestinationKind.AzureBlob => ("Container / path", "container/path. Credentials may be a connection string, a container SAS URL, or account:key.",
				"Account name (optional)", "Connection string / SAS / key"),
			_ => ("Folder", "Path inside the account, for example /MiriTo/CRM.", "Not used", "Not used")
		};
		Field1Label.Text = field1;
		Field1Hint.Text = hint1;
		Field2Label.Text = field2;
		SecretLabel.Text = secret;

		var oauth = CloudProviders.IsOAuth(_kind);
		OAuthPanel.Visibility = oauth ? Visibility.Visible : Visibility.Collapsed;
		// The secret box is hidden for OAuth kinds, which use the signed-in credential, and for a
		// local folder, which needs no credential.
		SecretPanel.Visibility = oauth || _kind == DestinationKind.LocalFolder ? Visibility.Collapsed : Visibility.Visible;
		// A local folder has no share to point at - everything needed is in the one path.
		Field2.IsEnabled = _kind != DestinationKind.LocalFolder;
		RegionPanel.Visibility = _kind is DestinationKind.AmazonS3 or DestinationKind.S3Compatible or DestinationKind.BackblazeB2
			? Visibility.Visible : Visibility.Collapsed;
		// The default region is filled in only when the box is empty, so a region the user typed
		// survives a switch between the S3-style kinds.
		if (RegionPanel.Visibility == Visibility.Visible && RegionBox.Text.Length == 0)
			RegionBox.Text = _kind == DestinationKind.BackblazeB2 ? "us-west-004" : "eu-west-1";
		ImmutabilityPanel.Visibility = DestinationFactory.SupportsImmutability(_kind) ? Visibility.Visible : Visibility.Collapsed;

		// Both branches clear _credential, so a token obtained for one provider is never saved
		// under another kind.
		if (oauth)
		{
			var info = CloudProviders.Get(_kind);
			OAuthHint.Text = $"{info.DisplayName} needs an app registration you control. Create one at {info.RegistrationUrl}, " +
				"add http://127.0.0.1/ as a redirect URI, then paste the client ID here and sign in. " +
				"MiriTo stores only the refresh token, DPAPI-protected on this machine.";
			SignInResult.Text = "";
			_credential = null;
		}
		else
			_credential = null;
	}

	/// <summary>
	/// Exceptions are caught here because an async void handler has no caller to pass them to. The
	/// button stays disabled so a second browser flow cannot start while one is pending. The
	/// default token means the flow cannot be cancelled from this dialog.
	/// </summary>
	private async void OnSignIn(object sender, RoutedEventArgs e)
	{
		try
		{
			SignInButton.IsEnabled = false;
			SignInResult.Foreground = (Brush)FindResource("Ink400");
			SignInResult.Text = "Waiting for the browser…";
			_credential = await OAuthBrowserFlow.AuthoriseAsync(CloudProviders.Get(_kind), ClientId.Text.Trim(), ClientSecret.Password, default);
			SignInResult.Foreground = Format.Ok;
			SignInResult.Text = "✓ Authorised — the refresh token will be saved with this destination.";
			// The new credential becomes the destination's secret, so any earlier test no longer
			// applies.
			ClearTestResult();
		}
		catch (Exception ex)
		{
			SignInResult.Foreground = Format.Bad;
			SignInResult.Text = "✗ " + ex.Message;
		}
		finally
		{
			SignInButton.IsEnabled = true;
		}
	}

	private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

	/// <summary>
	/// Reads the current form into a new DTO. Each call gets a fresh Id made of "d" and the first
	/// 12 hex digits of a new GUID.
	/// </summary>
	private DestinationDto Collect()
	{
		// ImmutableDays is clamped to at least 1 and falls back to 30 when the text does not
		// parse, so "0" gives 1, "-5" gives 1 and "abc" gives 30. Compliance wins when both lock
		// options report checked.
		var destination = new DestinationDto
		{
			Id = "d" + Guid.NewGuid().ToString("N")[..12],
			Kind = _kind,
			Target = Field1.Text.Trim(),
			Secondary = Field2.Text.Trim(),
			Region = RegionBox.Text.Trim(),
			Enabled = true,
			Secret = _credential?.ToJson() ?? (SecretBox.Password.Length > 0 ? SecretBox.Password : null),
			Immutability = LockCompliance.IsChecked == true ? ImmutabilityMode.Compliance
				: LockGovernance.IsChecked == true ? ImmutabilityMode.Governance : ImmutabilityMode.None,
			ImmutableDays = int.TryParse(LockDays.Text, out var days) ? Math.Max(1, days) : 30,
			AppendOnly = AppendOnly.IsChecked == true
		};
		return destination;
	}

	/// <summary>
	/// Leaves out the Id, which changes on every Collect, so two collections of unchanged settings
	/// compare equal. The secret appears only as its length and hash. Immutability and append-only
	/// settings are not included, so changing them does not stop a failed test from counting.
	/// </summary>
	private static string Fingerprint(DestinationDto d) =>
		$"{d.Kind}|{d.Target}|{d.Secondary}|{d.Region}|{d.Secret?.Length ?? 0}|{d.Secret?.GetHashCode() ?? 0}";

	private void OnSettingsEdited(object sender, RoutedEventArgs e) => ClearTestResult();

	private void ClearTestResult()
	{
		// Returns early when called before the test area has been created.
		if (TestResult is null) return;
		_tested = null;
		_testedFingerprint = "";
		TestResult.Text = "";
		TestDetail.Visibility = Visibility.Collapsed;
		TestSteps.Children.Clear();
	}

	/// <summary>
	/// Tests what the form holds right now; the settings are never saved by this path.
	/// </summary>
	private async void OnTest(object sender, RoutedEventArgs e)
	{
		var probe = Collect();
		if (probe.Target.Length == 0)
		{
			MessageBox.Show("Enter the destination path first.", "Test connection", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// The earlier result is cleared before the call, so a failure cannot leave an old success
		// showing.
		TestButton.IsEnabled = false;
		TestSpinner.Visibility = Visibility.Visible;
		TestResult.Text = "";
		TestDetail.Visibility = Visibility.Collapsed;
		TestSteps.Children.Clear();
		try
		{
			var result = await _model.Client.CallAsync<DestinationTestResultDto>("dest.test", probe);
			if (result is null)
			{
				TestResult.Foreground = Format.Bad;
				TestResult.Text = "✗ The backup service did not answer. Is it running?";
				return;
			}
			// If the user declines the new identity, the first result is stored and shown as it
			// is. If the user accepts, the test runs again with trust granted, and the flag is
			// reset afterwards.
			if (result.IdentityChanged && DialogHost.ConfirmTrustNewIdentity(this, result.Message))
			{
				probe.TrustNewIdentity = true;
				result = await _model.Client.CallAsync<DestinationTestResultDto>("dest.test", probe);
				probe.TrustNewIdentity = false;
				if (result is null)
				{
					TestResult.Foreground = Format.Bad;
					TestResult.Text = "✗ The backup service did not answer. Is it running?";
					return;
				}
			}
			_tested = result;
			// The fingerprint comes from the probe that was actually tested, so later edits make
			// it differ from the form.
			_testedFingerprint = Fingerprint(probe);
			ShowResult(result);
		}
		catch (Exception ex)
		{
			TestResult.Foreground = Format.Bad;
			TestResult.Text = "✗ " + ex.Message;
		}
		finally
		{
			TestSpinner.Visibility = Visibility.Collapsed;
			TestButton.IsEnabled = true;
		}
	}

	/// <summary>
	/// Draws one row per step with a mark, a name and a detail. Identity, warning and remedy lines
	/// are added only when their text is non-empty. The detail area appears only if something was
	/// added.
	/// </summary>
	private void ShowResult(DestinationTestResultDto result)
	{
		TestResult.Foreground = result.Success ? Format.Ok : Format.Bad;
		TestResult.Text = (result.Success ? "✓ " : "✗ ") + result.Message;
		foreach (var step in result.Steps)
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
			row.Children.Add(new TextBlock
			{
				Text = step.Ok ? "✓" : "✗",
				Foreground = step.Ok ? Format.Ok : Format.Bad,
				FontWeight = FontWeights.Bold,
				FontSize = 12,
				Width = 16
			});
			row.Children.Add(new TextBlock { Text = step.Name, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Ink700"), Width = 150 });
			row.Children.Add(new TextBlock
			{
				Text = step.Detail,
				FontSize = 12,
				Foreground = (Brush)FindResource("Ink400"),
				TextWrapping = TextWrapping.Wrap,
				MaxWidth = 320
			});
			TestSteps.Children.Add(row);
		}
		if (result.Identity.Length > 0)
			TestSteps.Children.Add(new TextBlock
			{
				Text = "Backups upload as " + result.Identity + ".",
				FontSize = 11.5,
				Foreground = (Brush)FindResource("Ink400"),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(16, 6, 0, 0)
			});
		if (result.Warning.Length > 0)
			TestSteps.Children.Add(new TextBlock
			{
				Text = "! " + result.Warning,
				FontSize = 12,
				Foreground = Format.Warn,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 8, 0, 0)
			});
		if (result.Remedy.Length > 0)
			TestSteps.Children.Add(new TextBlock
			{
				Text = result.Remedy,
				FontSize = 12,
				Foreground = (Brush)FindResource("Ink700"),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 8, 0, 0)
			});
		TestDetail.Visibility = TestSteps.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// The checks run in order: an empty path blocks the save, then an OAuth kind without sign-in
	/// asks for confirmation, then a failed test asks for confirmation.
	/// </summary>
	private async void OnSave(object sender, RoutedEventArgs e)
	{
		try
		{
			if (Field1.Text.Trim().Length == 0)
			{
				MessageBox.Show("Enter the destination path first.", "Add destination", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			if (CloudProviders.IsOAuth(_kind) && _credential is null &&
				MessageBox.Show("This destination has not been authorised yet, so uploads to it will fail until you sign in.\n\nAdd it anyway?",
					"Add destination", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
				return;
			var destination = Collect();
			// A failed test is a warning rather than a wall, but a path that does not
			// answer now is far likelier to be wrong than intended.
			var last = _tested;
			// The warning appears only when the last test failed and its fingerprint still matches
			// these settings. Settings never tested, or edited since the test, pass with no
			// prompt.
			if (last is not null && !last.Success && _testedFingerprint == Fingerprint(destination) &&
				MessageBox.Show("The last test of this destination failed:\n\n" + last.Message +
					"\n\nBackups to it will fail the same way, and the first you hear of it will be a failed run.\n\nAdd it anyway?",
					"This destination did not work", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
				return;
			// The destination is added before saving and removed if the save throws. That way the
			// in-memory job never keeps a destination that was not stored, and the outer catch
			// still reports the error.
			_job.Destinations.Add(destination);
			try
			{
				await _model.SaveJobAsync(_job);
			}
			catch
			{
				_job.Destinations.Remove(destination);
				throw;
			}
			// Offered only while encryption is off, once the destination is saved.
			await OfferEncryptionAsync(destination);
			CloseWith(true);
		}
		catch (Exception ex)
		{
			Shell.ReportError(ex);
		}
	}

	/// <summary>
	/// Archives that leave this machine are not encrypted unless encryption is on, and
	/// adding an off-site destination is the moment to say so. Turning it on is a
	/// setting for every job, so the offer is withdrawn as soon as it is on.
	/// </summary>
	private async Task OfferEncryptionAsync(DestinationDto destination)
	{
		// Local media is reachable by whoever can reach the server, which is also who
		// could read the key from the same place. Encrypting there would be theatre.
		if (destination.Kind is DestinationKind.LocalFolder or DestinationKind.NetworkShare) return;
		// Already on, or a password is already set.
		if (_model.Settings.EncryptArchives || _model.Settings.HasEncryptionPassword) return;
		// Yes is the default button. Any other answer leaves the settings untouched.
		if (MessageBox.Show("Archives sent to " + destination.DisplayName + " are not encrypted.\n\n" +
			"They are complete copies of your database. Anyone who obtains one — a misconfigured bucket, " +
			"a shared link, a compromised account at the provider — can read every row in it.\n\n" +
			"Turn on AES-256 encryption for every archive from now on?\n\n" +
			"MiriTo will generate a strong password. Keep a copy of it: an encrypted archive " +
			"cannot be opened without it, by you or by us.",
			"This copy leaves your machine", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) != MessageBoxResult.Yes)
			return;
		try
		{
			// The shared settings object is changed in place and then saved through the model.
			var settings = _model.Settings;
			settings.EncryptArchives = true;
			await _model.SaveSettingsAsync(settings);
			MessageBox.Show(
				"Encryption is on. Every archive from the next backup onwards is AES-256 encrypted.\n\n" +
				"Go to Settings and choose \"Show the archive password\" to save a copy somewhere other than " +
				"this machine — that sheet is the only way to open these archives if this server is lost.",
				"AES-256 encryption enabled", MessageBoxButton.OK, MessageBoxImage.Information);
		}
		catch (Exception ex)
		{
			Shell.ReportError(ex);
		}
	}
}
