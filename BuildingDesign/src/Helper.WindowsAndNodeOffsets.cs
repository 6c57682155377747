/*
 * Registers binary and XML serializers for the project's model types, loads and uploads localized
 * welcome-page messages, and builds the program's WPF windows, popups and background-task view
 * models. It also provides geometry helpers that read scene nodes. Those helpers collect the
 * distinct offsets or rotations of a set of nodes and estimate a polygon's dominant edge
 * direction. Cached plugin images are cleared per data subfolder. The methods share no state of
 * their own and read the program's singletons: deployment, initialization, icon and log services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.UI.WPF;
using XML = LorsaRa.Common.XML;
using Modelling = LorsaRa.Modelling;
using Data = LorsaRa.Data;

namespace BuildingDesign;

public static partial class Helper
{
   /// <summary>
   /// The user agent the program's web requests name.
   /// </summary>
   public static string WebClientIdentifier => DeploymentManager.Instance.WebClientIdentifier;

   /// <summary>
   /// Registers how each of these types is written, so any reader must expect the same fixed byte
   /// layouts: 24 bytes per Vector3, 4 bytes per index in index polygons and polylines, 9 bytes per
   /// frame part and 32 bytes per frame thickness.
   /// </summary>
   public static void AddXMLSerializators(XML.IWriter writer)
   {
      XML.Helper.AddEnumXmlWriter<Room.Cleanness>(writer);
      writer.Serializators[typeof(Project.PluginList)] = new Project.PluginList.Serializator();

      XML.Helper.AddBinaryIntListSerializator(writer);
      XML.Helper.AddBinaryListSerializator<Vector3>(writer, (v, buffer, offset) => v.GetBytes(buffer, offset), 24);
      XML.Helper.AddBinnaryChannelListSerializator<Vector3, string>(writer, (v, buffer, offset) => v.GetBytes(buffer, offset), 24);
      XML.Helper.AddNotifyChangeListWithCurrentSerializator<Computations.Mode>(writer);
      XML.Helper.AddTupleSerializator<Modelling.Scene.Nodes.ISceneNode<Vector3>, Modelling.Scene.Nodes.ISceneNode<Vector3>>(writer);
      XML.Helper.AddEnumXmlWriter<Report.ViewModes>(writer);
      XML.Helper.AddEnumXmlWriter<Computations.InvalidationMode>(writer);
      XML.Helper.AddListSerializator<Tuple<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>>(writer);
      XML.Helper.AddTupleSerializator<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>(writer);

      // The byte size of each polygon or polyline is its index count times 4, so a 10-index
      // polygon takes 40 bytes.
      writer.Serializators[typeof(NotifyChangeList<IndexPolygon>)] = new XML.BinaryUnalignedArraySerializator<IndexPolygon>(p => p.Count * 4, (p, buffer, offset) => p.AddBytes(buffer, offset));
      writer.Serializators[typeof(NotifyChangeList<IndexPolyline>)] = new XML.BinaryUnalignedArraySerializator<IndexPolyline>(p => p.Count * 4, (p, buffer, offset) => p.AddBytes(buffer, offset));
      writer.Serializators[typeof(List<IndexPolygon>)] = new XML.BinaryUnalignedArraySerializator<IndexPolygon>(p => p.Count * 4, (p, buffer, offset) => p.AddBytes(buffer, offset));
      writer.Serializators[typeof(List<IndexPolyline>)] = new XML.BinaryUnalignedArraySerializator<IndexPolyline>(p => p.Count * 4, (p, buffer, offset) => p.AddBytes(buffer, offset));

      // Each record takes 9 bytes: 8 bytes for Value at offset 0, then the value type as a single
      // byte at offset 8.
      XML.Helper.AddBinaryArraySerializator(writer, (Opening.FramePartData data, byte[] buffer, int offset) =>
      {
         FastBitConverter.GetBytes(data.Value, buffer, offset);
         buffer[offset + 8] = (byte)data.ValueType;
      }, 9);

      // Each record takes 32 bytes: the four sides are written in Left, Top, Right, Bottom order
      // at offsets 0, 8, 16 and 24.
      XML.Helper.AddBinaryArraySerializator(writer, (Opening.FrameThickness thickness, byte[] buffer, int offset) =>
      {
         FastBitConverter.GetBytes(thickness.Left, buffer, offset);
         FastBitConverter.GetBytes(thickness.Top, buffer, offset + 8);
         FastBitConverter.GetBytes(thickness.Right, buffer, offset + 16);
         FastBitConverter.GetBytes(thickness.Bottom, buffer, offset + 24);
      }, 32);
   }

   /// <summary>
   /// Downloads the message file for the given folder and culture and parses it. It returns null
   /// when no bytes arrive or when any exception is thrown; exceptions are logged rather than
   /// rethrown.
   /// </summary>
   public static async Task<LorsaRa.Common.WelcomePage.Message[]> LoadMessages(string remoteFolderPath, CultureInfo culture)
   {
      ValidationHelper.ValidateNonNullOrEmptyArgument(remoteFolderPath, "remoteFolderPath");
      ValidationHelper.ValidateNonNullArgument(culture, "culture");

      var remoteFilePath = WelcomePage.GetMessagesRemoteFilePath(remoteFolderPath, culture);
      using (var client = DeploymentManager.Instance.CreateWebClient())
      {
         try
         {
            var bytes = await client.DownloadDataTaskAsync(remoteFilePath, 3);
            if (bytes != null)
            {
               return ParseMessages(bytes);
            }
            return null;
         }
         catch (Exception ex)
         {
            ApplicationLog.Instance.AddException(ex);
            return null;
         }
      }
   }

   /// <summary>
   /// Runs on the background scheduler, with the messages and culture passed as state. Returns the
   /// FTP upload result.
   /// </summary>
   public static Task<bool> UploadMessages(LorsaRa.Common.WelcomePage.Message[] messages, string remoteFolderName, CultureInfo culture)
   {
      return LorsaRa.Common.Helper.ProcessAsync<bool, LorsaRa.Common.WelcomePage.Message[], CultureInfo>(messages, (localMessages, localCulture) =>
      {
         // Only the unique temp path is needed: the empty file is deleted so the data source
         // creates it fresh.
         var tempFile = Path.GetTempFileName();
         DeploymentManager.TryDeleteFile(tempFile);

         // The using block closes the data source before the upload, so the file is complete when
         // it is sent.
         using (var src = new Data.CompressedXmlDataSource(Data.CompressedXmlDataSource.WriteFormat.Binary, tempFile))
         {
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(src.Writer);

            foreach (var message in localMessages)
            {
               src.Store(message);
            }
         }

         var ftp = new Data.FTP.FTP(DeploymentManager.InstallationsFtpPath, "uploader@installs.example", "<FTP_PASSWORD>", false, DeploymentManager.Instance.Proxy);
         // Both the named folder and the file's parent folder are created, so the upload target
         // exists even when the file path nests deeper.
         ftp.CreateDirectory(remoteFolderName);

         var remoteFilePath = WelcomePage.GetUploadMessagesRemoteFilePath(remoteFolderName, localCulture);
         var remoteFolderPath = Path.GetDirectoryName(remoteFilePath);

         ftp.CreateDirectory(remoteFolderPath);
         var result = ftp.UploadFile(remoteFilePath, tempFile, 3);

         // The temp file is removed after the upload whatever the result was.
         DeploymentManager.TryDeleteFile(tempFile);
         return result;
      }, culture, AppInitialization.Instance.BackgroundTaskScheduler, false);
   }

   /// <summary>
   /// Formats the number as 32 zero-padded decimal digits, which Guid parses as hex. For example, 5
   /// becomes 00000000-0000-0000-0000-000000000005.
   /// </summary>
   public static Guid ToGuid(this int id)
   {
      return new Guid(id.ToString("D32"));
   }

   public static string AddDefaultSufix(this string value)
   {
      return string.Format("{0} - {1}", value, LorsaRa.Common.Properties.Resources.DefaultValues);
   }

   /// <summary>
   /// Builds a dialog window that sizes to its content and cannot be resized, capped to the bounds
   /// from GetWindowBounds. A centered window is an AutoCenterWindow. Otherwise the window is
   /// placed just inside the main window's top-left corner.
   /// </summary>
   public static Window CreateWindow(string title, string iconName, bool center = true, bool autocenterOnlyAfterLoaded = true, bool setOwner = true)
   {
      Window window = null;
      var geometry = GetWindowBounds();

      if (center)
      {
         window = new AutoCenterWindow()
         {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            AutoCenterOnlyAfterLoaded = autocenterOnlyAfterLoaded,
            Bounds = geometry
         };
      }
      else
      {
         window = new Window();
         window.WindowStartupLocation = WindowStartupLocation.Manual;
         // PointToScreen gives device pixels, so dividing by DpiRatio converts them to WPF units.
         // For example, a point at (100, 200) with ratio 1.25 gives Left 84 and Top 164, after the
         // 5-pixel inset.
         var location = Application.Current.MainWindow.PointToScreen(new Point());

         window.Left = (location.X + 5) / BuildingDesignInitialization.Instance.DpiRatio;
         window.Top = (location.Y + 5) / BuildingDesignInitialization.Instance.DpiRatio;
      }

      // When Top is set, the maximum height is the space left below it, minus a 9-unit margin.
      // When Top is NaN, as WPF leaves it unless it is set, the full bounds height is used.
      if (!double.IsNaN(window.Top))
      {
         window.MaxHeight = geometry.Height - window.Top - 9;
      }
      else
      {
         window.MaxHeight = geometry.Height;
      }
      window.MaxWidth = geometry.Width;
      window.UseLayoutRounding = true;
      TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
      window.SizeToContent = SizeToContent.WidthAndHeight;
      window.ResizeMode = ResizeMode.NoResize;
      window.IsTabStop = false;
      LorsaRa.UI.WPF.MVVM.Helper.EnsureShortcutsWork(window);

      if (setOwner)
      {
         var ownerWindow = Tutorials.Helper.GetCurretWindowExceptTutorialViewModel();
         // An owner is set only when it is already loaded; otherwise the window is shown without
         // an owner.
         if (ownerWindow != null && ownerWindow.IsLoaded)
         {
            window.Owner = ownerWindow;
         }
      }

      if (!string.IsNullOrEmpty(title))
      {
         window.Title = title;
      }
      if (!string.IsNullOrEmpty(iconName))
      {
         window.Icon = IconProvider.Instance.GetIcon(iconName, 16, null);
      }

      return window;
   }

   /// <summary>
   /// Wraps the task in a view model that runs on the shared background scheduler and reports on
   /// the main-thread scheduler, with flat navigation.
   /// </summary>
   public static BackgroundTaskViewModel CreateBackgroundTaskViewModel(ref Task task, string header, CancellationTokenSource cancelationTokenSource)
   {
      var viewModel = BackgroundTaskViewModel.Create(ref task, ApplicationInfo.Instance.Name, header, cancelationTokenSource,
                                                     AppInitialization.Instance.BackgroundTaskScheduler,
                                                     AppInitialization.Instance.MainThreadTaskScheduler);
      viewModel.NavigationConfiguration.NavigationType = NavigationType.Flat;
      return viewModel;
   }

   /// <summary>
   /// Generic counterpart of the overload above, for tasks that produce a value.
   /// </summary>
   public static BackgroundTaskViewModel CreateBackgroundTaskViewModel<T>(ref Task<T> task, string header, CancellationTokenSource cancelationTokenSource)
   {
      var viewModel = BackgroundTaskViewModel.Create<T>(ref task, ApplicationInfo.Instance.Name, header, cancelationTokenSource,
                                                        AppInitialization.Instance.BackgroundTaskScheduler,
                                                        AppInitialization.Instance.MainThreadTaskScheduler);
      viewModel.NavigationConfiguration.NavigationType = NavigationType.Flat;
      return viewModel;
   }

   /// <summary>
   /// StaysOpen false closes the popup on an outside click. AllowsTransparency must be true for the
   /// Fade animation to take effect in WPF.
   /// </summary>
   public static Popup ToPupup(FrameworkElement control)
   {
      var popUp = new Popup()
      {
         Child = new Border()
         {
            Child = control,
            Background = Brushes.White,
            Margin = new Thickness(5),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1)
         },
         StaysOpen = false,
         AllowsTransparency = true,
         PopupAnimation = PopupAnimation.Fade
      };

      return popUp;
   }

   /// <summary>
   /// Returns the first direct child tagged "Floor" that is a geometry node, or null when there is
   /// none.
   /// </summary>
   public static Modelling.Scene.Nodes.IGeometryNode<Vector3> GetFirstFloorNode(this Modelling.Scene.Nodes.ISceneNode<Vector3> room)
   {
      var floorNodes = Project.Helper.FindDirectSemanticChildren(room, "Floor");
      return floorNodes.OfType<Modelling.Scene.Nodes.IGeometryNode<Vector3>>().FirstOrDefault();
   }

   /// <summary>
   /// Returns the distinct translation triples of the nodes, in first-seen order. A node without a
   /// transformation counts as (0, 0, 0). Returns null for a null or empty sequence. The sequence
   /// is enumerated twice, once to count and once to collect.
   /// </summary>
   public static (double, double, double)[] Offsets(this IEnumerable<Modelling.Scene.Nodes.ISceneNode<Vector3>> nodes)
   {
      var count = nodes?.Count();
      if (!count.HasValue || count == 0)
      {
         return null;
      }

      var result = new List<(double, double, double)>(count.Value);
      // Two triples count as equal when every component differs by at most 1e-10. So (1, 2, 3) and
      // (1 + 1e-12, 2, 3) yield a single entry.
      var comparer = ComparisonHelper.ToEqualityComparer<(double, double, double)>((a, b) => { return a.Item1.Equal(b.Item1, 1e-10) && a.Item2.Equal(b.Item2, 1e-10) && a.Item3.Equal(b.Item3, 1e-10); });
      foreach (var node in nodes)
      {
         var t = node.Transformation?.Offsets() ?? (0, 0, 0);
         result.AddNotContained(t, comparer);
      }

      return result.ToArray();
   }

   /// <summary>
   /// Same as Offsets, but keeps the distinct first components only, with 1e-10 tolerance; a
   /// missing transformation contributes 0.
   /// </summary>
   public static double[] X1Offsets(this IEnumerable<Modelling.Scene.Nodes.ISceneNode<Vector3>> nodes)
   {
      var count = nodes?.Count();
      if (!count.HasValue || count == 0)
      {
         return null;
      }

      var result = new List<double>(count.Value);
      var comparer = ComparisonHelper.ToEqualityComparer<double>((a, b) => { return a.Equal(b, 1e-10); });
      foreach (var node in nodes)
      {
         var t = node.Transformation?.Offsets();
         result.AddNotContained(t?.Item1 ?? 0, comparer);
      }

      return result.ToArray();
   }

   /// <summary>
   /// Same as X1Offsets, for the second component.
   /// </summary>
   public static double[] X2Offsets(this IEnumerable<Modelling.Scene.Nodes.ISceneNode<Vector3>> nodes)
   {
      var count = nodes?.Count();
      if (!count.HasValue || count == 0)
      {
         return null;
      }

      var result = new List<double>(count.Value);
      var comparer = ComparisonHelper.ToEqualityComparer<double>((a, b) => { return a.Equal(b, 1e-10); });
      foreach (var node in nodes)
      {
         var t = node.Transformation?.Offsets();
         result.AddNotContained(t?.Item2 ?? 0, comparer);
      }

      return result.ToArray();
   }

   /// <summary>
   /// Same as X1Offsets, for the third component.
   /// </summary>
   public static double[] X3Offsets(this IEnumerable<Modelling.Scene.Nodes.ISceneNode<Vector3>> nodes)
   {
      var count = nodes?.Count();
      if (!count.HasValue || count == 0)
      {
         return null;
      }

      var result = new List<double>(count.Value);
      var comparer = ComparisonHelper.ToEqualityComparer<double>((a, b) => { return a.Equal(b, 1e-10); });
      foreach (var node in nodes)
      {
         var t = node.Transformation?.Offsets();
         result.AddNotContained(t?.Item3 ?? 0, comparer);
      }

      return result.ToArray();
   }

   /// <summary>
   /// Same as Offsets, but over the transformation rotations, with (0, 0, 0) for nodes without one.
   /// </summary>
   public static (double, double, double)[] Rotations(this IEnumerable<Modelling.Scene.Nodes.ISceneNode<Vector3>> nodes)
   {
      var count = nodes?.Count();
      if (!count.HasValue || count == 0)
      {
         return null;
      }

      var result = new List<(double, double, double)>(count.Value);
      var comparer = ComparisonHelper.ToEqualityComparer<(double, double, double)>((a, b) => { return a.Item1.Equal(b.Item1, 1e-10) && a.Item2.Equal(b.Item2, 1e-10) && a.Item3.Equal(b.Item3, 1e-10); });
      foreach (var node in nodes)
      {
         result.AddNotContained(node.Transformation?.Rotations() ?? (0, 0, 0), comparer);
      }

      return result.ToArray();
   }

   /// <summary>
   /// Estimates the polygon's dominant direction. Each edge's angle, including the closing edge, is
   /// folded onto one half-turn, and angles near an axis snap to 0. Edge lengths are summed per
   /// angle group within 2 degrees, and the angle of the longest total is returned. Returns 0 for
   /// fewer than two points or all-zero edges.
   /// </summary>
   public static double FindProbableRotation(this IList<Vector3> polygonPoints)
   {
      if (polygonPoints == null || polygonPoints.Count < 2)
      {
         return 0;
      }

      var tolerance = 2.0.DegreeToRadian();
      var result = new List<AngleMapItem>(polygonPoints.Count);
      for (int i = 0; i < polygonPoints.Count; i++)
      {
         Vector3 vector;
         if (i < polygonPoints.Count - 1)
         {
            vector = polygonPoints[i + 1] - polygonPoints[i];
         }
         else
         {
            vector = polygonPoints[0] - polygonPoints[i];
         }

         // Zero-length edges from repeated points are skipped, since they have no direction.
         if (!vector.IsZero)
         {
            var angle = vector.Angle(Vector3.E1);
            var cross = vector.CrossProduct(Vector3.E1);
            // The unsigned angle to E1 becomes a full-turn angle, using the sign of the cross
            // product's X2 component to tell the two senses apart.
            if (cross.NormSquared != 0 && cross.X2 > 0)
            {
               // angle in other direction
               angle = Math.PI * 2 - angle;
            }

            angle = angle.NormalizeToPi();
            // Opposite directions describe the same line, so the angle is folded onto one
            // half-turn. For example, 120 degrees falls in the first branch and becomes -90 + 30 =
            // -60 degrees.
            if (angle > Math.PI / 2.0 && angle < Math.PI)
            {
               angle = -Math.PI / 2.0 + (angle - Math.PI / 2.0);
            }
            else if (angle > Math.PI && angle < Math.PI * 3.0 / 2.0)
            {
               angle -= Math.PI;
            }
            else if (angle > -Math.PI && angle < -Math.PI / 2.0)
            {
               angle += Math.PI;
            }

            // Edges within 2 degrees of 0 or ±90 degrees count as axis-aligned and add to the 0
            // group, so a near-rectangular outline yields 0.
            if (angle.Equal(Math.PI / 2.0, tolerance) || angle.Equal(-Math.PI / 2.0, tolerance) || angle.Equal(0, tolerance))
            {
               angle = 0;
            }

            // Groups by the 2-degree tolerance: a new angle starts a group, and otherwise the edge
            // length is added to the matching group.
            var item = result.FirstOrDefault(am => Math.Abs(am.Angle - angle) < tolerance);
            if (item.IsNull())
            {
               result.Add(new AngleMapItem()
               {
                  Angle = angle,
                  Length = vector.Norm
               });
            }
            else
            {
               item.Length += vector.Norm;
            }
         }
      }

      if (result.Count == 0)
      {
         return 0;
      }

      var maxlength = result.Max(am => am.Length);
      // On a tie in total length, the group found first wins.
      return result.First(am => am.Length == maxlength).Angle;
   }

   /// <summary>
   /// Does nothing when onlyIfCompleteUpdate is true or the plugin data folder is missing.
   /// Otherwise it deletes the images in each data subfolder whose name matches the "????" pattern.
   /// </summary>
   public static void DeleteCachedImages(Plugin.PluginBase plugin, Plugin.PluginVersion updateVersion, bool onlyIfCompleteUpdate)
   {
      ValidationHelper.ValidateNonNullArgument(plugin, "plugin");
      ValidationHelper.ValidateNonNullArgument(updateVersion, "updateVersion");

      if (onlyIfCompleteUpdate)
      {
         return;
      }

      if (!Directory.Exists(plugin.DataPath))
      {
         return;
      }

      var paths = Directory.EnumerateDirectories(plugin.DataPath, "????");
      foreach (var p in paths)
      {
         DeleteImages(p);
      }
   }
}
