/*
 * Reads a binary star catalog and a Milky Way brightness grid from Resources, caching each on
 * first use. It also supplies the geometry that places them: ecliptic-to-equatorial conversion,
 * the sidereal angle from local solar time, and a matrix that turns equatorial unit vectors into
 * the world frame for the site's latitude. StarMesh packs the catalog into one static quad mesh,
 * with every vertex at its star's direction and the corner, magnitude, a random value and a
 * temperature tint in the UV channels. The Milky Way grid serves CPU sampling through MilkyWayAt
 * and a GPU texture, and both load through LoadMilkyWay, which runs at most once even when loading
 * fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World
{
    public static class StarField
    {
        /// <summary>
        /// Axial tilt of the ecliptic against the equator, in degrees, used both to convert sun and
        /// moon longitudes and to tilt the moon's north axis.
        /// </summary>
        const float ObliquityDegrees = 23.44f;

        /// <summary>
        /// Read through on every use, so matrices built later follow any change to the site
        /// latitude.
        /// </summary>
        static float LatitudeDegrees => SiteLighting.LatitudeDegrees;

        // The catalog, read on first use: a fixed header, then ten bytes a star,
        // little-endian throughout:
        //
        //   "TFST"   the table's magic
        //   u16      version, one
        //   u32      the star count
        //   i16 x3   a star's direction
        //   i16      millimagnitude
        //   u16      kelvin
        public static Star[] Stars => stars ??= LoadStars();
        /// <summary>
        /// Cache behind Stars; null until first read, and a failed load stores an empty array, so
        /// the load is not retried.
        /// </summary>
        static Star[] stars;

        /// <summary>
        /// One decoded catalog entry: a unit equatorial direction, the magnitude in whole
        /// magnitudes, and the temperature in kelvin.
        /// </summary>
        public readonly struct Star
        {
            public readonly Vector3 direction;
            public readonly float magnitude;
            public readonly float kelvin;

            public Star(Vector3 direction, float magnitude, float kelvin)
            {
                this.direction = direction;
                this.magnitude = magnitude;
                this.kelvin = kelvin;
            }
        }

        /// <summary>
        /// A missing asset or a wrong magic or version gives an empty array with an error logged,
        /// never an exception.
        /// </summary>
        static Star[] LoadStars()
        {
            TextAsset text = Resources.Load<TextAsset>("Sky/stars");
            if (text == null)
            {
                Debug.LogError("Star field: Resources/Sky/stars.bytes is missing; the night sky has no stars. Run unity/tools/build-star-tables.py.");
                return Array.Empty<Star>();
            }

            byte[] bytes = text.bytes;
            // Requiring at least ten bytes before reading the version at offset 4 and the count at
            // offset 6 keeps those reads inside the array.
            if (bytes.Length < 10 || bytes[0] != 'T' || bytes[1] != 'F' || bytes[2] != 'S' || bytes[3] != 'T' || BitConverter.ToUInt16(bytes, 4) != 1)
            {
                Debug.LogError("Star field: Resources/Sky/stars.bytes is not a version 1 star table; the night sky has no stars.");
                return Array.Empty<Star>();
            }

            // The header count is trusted only as far as whole ten-byte records exist: a header
            // claiming 5000 stars in 20,010 bytes yields (20010 - 10) / 10 = 2000 stars.
            int count = Mathf.Min((int)BitConverter.ToUInt32(bytes, 6), (bytes.Length - 10) / 10);
            Star[] stars = new Star[count];
            for (int i = 0; i < count; i++)
            {
                int offset = 10 + i * 10;
                // The three int16 components are normalized, so only their ratios matter, not
                // their scale.
                Vector3 direction = new Vector3(BitConverter.ToInt16(bytes, offset), BitConverter.ToInt16(bytes, offset + 2), BitConverter.ToInt16(bytes, offset + 4)).normalized;
                // Millimagnitude to magnitude: -1460 becomes -1.46.
                stars[i] = new Star(direction, BitConverter.ToInt16(bytes, offset + 6) / 1000f, BitConverter.ToUInt16(bytes, offset + 8));
            }
            return stars;
        }

        /// <summary>
        /// The sun's right ascension from its ecliptic longitude, with ecliptic latitude taken as
        /// zero.
        /// </summary>
        public static float SunRightAscensionDegrees => EclipticToEquatorial(SiteLighting.SunLongitudeDegrees).right;

        /// <summary>
        /// Rotates about the equinox axis by the obliquity; Atan2 keeps the quadrant and Repeat
        /// maps its -180..180 result to 0..360. For longitude 90 and latitude 0 this gives right
        /// ascension 90 and declination 23.44.
        /// </summary>
        public static (float right, float declination) EclipticToEquatorial(float longitudeDegrees, float latitudeDegrees = 0f)
        {
            float l = longitudeDegrees * Mathf.Deg2Rad;
            float b = latitudeDegrees * Mathf.Deg2Rad;
            float e = ObliquityDegrees * Mathf.Deg2Rad;
            float right = Mathf.Atan2(Mathf.Sin(l) * Mathf.Cos(e) - Mathf.Tan(b) * Mathf.Sin(e), Mathf.Cos(l)) * Mathf.Rad2Deg;
            float declination = Mathf.Asin(Mathf.Sin(b) * Mathf.Cos(e) + Mathf.Cos(b) * Mathf.Sin(e) * Mathf.Sin(l)) * Mathf.Rad2Deg;
            return (Mathf.Repeat(right, 360f), declination);
        }

        /// <summary>
        /// Used to shift the moon from the earth's center to an observer one earth radius above it.
        /// </summary>
        const float MoonDistanceInEarthRadii = 60.27f;

        public static Vector3 MoonDirection(float hour)
        {
            (float right, float declination) = EclipticToEquatorial(
                SiteLighting.MoonLongitudeDegrees,
                SiteLighting.MoonLatitudeDegrees);
            // Scales the geocentric direction out to the moon's distance and subtracts one earth
            // radius along world up (the zenith, see EquatorialToWorld), giving a topocentric
            // direction; at the horizon this lowers the moon by about one degree.
            return (Direction(Equatorial(right, declination), hour) * MoonDistanceInEarthRadii -
                    Vector3.up).normalized;
        }

        /// <summary>
        /// Takes the moon's north as the ecliptic pole, at right ascension 270 and declination
        /// 66.56, turned into the world for the given hour.
        /// </summary>
        public static Vector3 MoonNorth(float hour) =>
            Direction(Equatorial(270f, 90f - ObliquityDegrees), hour);

        // `hour' is local solar time.
        public static float SiderealDegrees(float hour) => Mathf.Repeat(SunRightAscensionDegrees + (hour - 12f) * 15f, 360f);

        /// <summary>
        /// The sidereal angle is the sun's right ascension at local noon, advancing 15 degrees an
        /// hour. The rows are east, zenith and north expressed in equatorial coordinates, so the
        /// result has x east, y up and z north, and its inverse is its transpose. A star whose
        /// right ascension equals the sidereal angle and whose declination equals the latitude maps
        /// to (0, 1, 0), overhead.
        /// </summary>
        public static Matrix4x4 EquatorialToWorld(float hour)
        {
            float sidereal = SiderealDegrees(hour) * Mathf.Deg2Rad;
            float phi = LatitudeDegrees * Mathf.Deg2Rad;
            float cosS = Mathf.Cos(sidereal), sinS = Mathf.Sin(sidereal);
            float cosL = Mathf.Cos(phi), sinL = Mathf.Sin(phi);
            Matrix4x4 matrix = Matrix4x4.identity;
            matrix.SetRow(0, new Vector4(-sinS, cosS, 0, 0));
            matrix.SetRow(1, new Vector4(cosL * cosS, cosL * sinS, sinL, 0));
            matrix.SetRow(2, new Vector4(-sinL * cosS, -sinL * sinS, cosL, 0));
            return matrix;
        }

        public static Vector3 Direction(Vector3 equatorial, float hour) => EquatorialToWorld(hour).MultiplyVector(equatorial);

        /// <summary>
        /// Unit vector with x toward right ascension 0, y toward 90 and z toward the celestial
        /// north pole; declination 90 gives (0, 0, 1) for any right ascension.
        /// </summary>
        public static Vector3 Equatorial(float rightAscensionDegrees, float declinationDegrees)
        {
            float ra = rightAscensionDegrees * Mathf.Deg2Rad, dec = declinationDegrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(dec) * Mathf.Cos(ra), Mathf.Cos(dec) * Mathf.Sin(ra), Mathf.Sin(dec));
        }

        // A star's drawn color from its temperature, normalized to unit luminance; saturation one is
        // the full color, zero paints the catalog all white.
        public static Color Tint(float kelvin, float saturation)
        {
            // Works in hundreds of kelvin; the fitted curves switch at 6600 K, where red and blue
            // both reach full.
            float clamped = Mathf.Clamp(kelvin, 1000f, 40000f);
            float temperature = clamped / 100f;
            float red = temperature <= 66f ? 255f : 329.69873f * Mathf.Pow(temperature - 60f, -0.1332047609f);
            float green = temperature <= 66f
                ? 99.4708f * Mathf.Log(temperature) - 161.11957f
                : 288.12216f * Mathf.Pow(temperature - 60f, -0.0755148459f);
            // Blue is held at zero at 1900 K and below, where its log fit goes negative.
            float blue = temperature >= 66f ? 255f :
                temperature <= 19f ? 0f :
                138.51773f * Mathf.Log(temperature - 10f) - 305.0448f;
            // Converts the gamma channels to linear before weighting them with Rec. 709 luminance.
            // Dividing by luma gives every tint the same brightness, so magnitude alone sets it.
            // At 6600 K all three channels clamp to one, the luma is one, and the star is white.
            Color color = (new Color(Mathf.Clamp01(red / 255f), Mathf.Clamp01(green / 255f), Mathf.Clamp01(blue / 255f))).linear;
            float luma = 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b;
            color /= Mathf.Max(luma, 1e-3f);
            return Color.Lerp(Color.white, color, Mathf.Clamp01(saturation));
        }

        // The catalog as one mesh of quads, four vertices and six indices a star. Built once.
        static Mesh mesh;

        /// <summary>
        /// Returns the cached mesh after the first call, so only the saturation passed on that
        /// first call is ever used.
        /// </summary>
        public static Mesh StarMesh(float saturation)
        {
            if (mesh != null) return mesh;
            Star[] stars = Stars;
            int count = stars.Length;
            List<Vector3> positions = new List<Vector3>(count * 4);
            List<Vector2> corners = new List<Vector2>(count * 4);
            List<Vector2> parameters = new List<Vector2>(count * 4);
            List<Vector3> colors = new List<Vector3>(count * 4);
            int[] triangles = new int[count * 6];
            // A fixed seed gives each star the same random value on every run.
            System.Random random = new System.Random(20260930);
            for (int i = 0; i < count; i++)
            {
                Star star = stars[i];
                Color color = Tint(star.kelvin, saturation);
                float random01 = (float)random.NextDouble();
                for (int corner = 0; corner < 4; corner++)
                {
                    positions.Add(star.direction);
                    // Corners in order (-1,-1), (1,-1), (1,1), (-1,1), counterclockwise, and all
                    // four positions are the star's direction, so the quad has no extent until its
                    // corners are used at draw time.
                    corners.Add(new Vector2(corner == 1 || corner == 2 ? 1f : -1f, corner >= 2 ? 1f : -1f));
                    // UV1 holds the magnitude and a per-star value in 0..100 that is shared by its
                    // four corners.
                    parameters.Add(new Vector2(star.magnitude, random01 * 100f));
                    colors.Add(new Vector3(color.r, color.g, color.b));
                }
                int vertex = i * 4;
                // Two triangles, 0-1-2 and 0-2-3, follow the corner order above.
                triangles[i * 6] = vertex;
                triangles[i * 6 + 1] = vertex + 1;
                triangles[i * 6 + 2] = vertex + 2;
                triangles[i * 6 + 3] = vertex;
                triangles[i * 6 + 4] = vertex + 2;
                triangles[i * 6 + 5] = vertex + 3;
            }
            mesh = new Mesh
            {
                name = "Star field",
                indexFormat = count * 4 > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
            };
            mesh.SetVertices(positions);
            mesh.SetUVs(0, corners);
            mesh.SetUVs(1, parameters);
            mesh.SetUVs(2, colors);
            mesh.SetIndices(triangles, MeshTopology.Triangles, 0, false);
            // A 2-unit cube around the origin encloses every stored unit direction.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            // Passing true frees the CPU copy, so the mesh can no longer be read from script.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// The brightness grid, one value in 0..1 per texel, row by row from declination -90; null
        /// means not yet loaded, and empty means the load failed.
        /// </summary>
        static float[] milkyWay;
        static int milkyWidth, milkyHeight;
        static Texture2D milkyTexture;

        static bool LoadMilkyWay()
        {
            // The empty array set next marks an attempt, so a missing or bad asset logs its error
            // only once.
            if (milkyWay != null) return milkyWay.Length > 0;
            milkyWay = Array.Empty<float>();
            TextAsset text = Resources.Load<TextAsset>("Sky/milky-way");
            if (text == null)
            {
                Debug.LogError("Star field: Resources/Sky/milky-way.bytes is missing; the night sky has no Milky Way.");
                return false;
            }

            byte[] bytes = text.bytes;
            // The 14-byte header has the magic and version, then width and height at offsets 6 and
            // 8; texel data starts at 14, one byte each.
            if (bytes.Length < 14 || bytes[0] != 'T' || bytes[1] != 'F' || bytes[2] != 'M' || bytes[3] != 'W' || BitConverter.ToUInt16(bytes, 4) != 1)
            {
                Debug.LogError("Star field: Resources/Sky/milky-way.bytes is not a version 1 table; the night sky has no Milky Way.");
                return false;
            }

            int width = BitConverter.ToUInt16(bytes, 6), height = BitConverter.ToUInt16(bytes, 8);
            if (bytes.Length < 14 + width * height)
            {
                Debug.LogError("Star field: Resources/Sky/milky-way.bytes is shorter than its header says; the night sky has no Milky Way.");
                return false;
            }
            milkyWidth = width;
            milkyHeight = height;
            milkyWay = new float[width * height];
            // Byte 255 becomes brightness 1.
            for (int i = 0; i < milkyWay.Length; i++) milkyWay[i] = bytes[14 + i] / 255f;
            return true;
        }

        // Right ascension across the width wrapping at the seam, declination up the height, the
        // four texels around the direction bilinearly between.
        public static float MilkyWayAt(Vector3 equatorial)
        {
            // Expects a unit vector, since z is taken directly as the sine of the declination; an
            // unloaded grid gives zero everywhere.
            if (!LoadMilkyWay()) return 0f;
            float right = Mathf.Repeat(Mathf.Atan2(equatorial.y, equatorial.x) * Mathf.Rad2Deg, 360f);
            float declination = Mathf.Asin(Mathf.Clamp(equatorial.z, -1f, 1f)) * Mathf.Rad2Deg;
            // The -0.5 puts texel centers at half-texel offsets. With a width of 360, right
            // ascension 90 gives u = 89.5, blending columns 89 and 90 equally. Right ascension 0
            // gives u = -0.5, whose left column -1 wraps to the last column.
            float u = right / 360f * milkyWidth - 0.5f;
            // Clamping v and top makes the poles take the edge rows instead of wrapping.
            float v = Mathf.Clamp((declination + 90f) / 180f * milkyHeight - 0.5f, 0f, milkyHeight - 1f);
            int left = Mathf.FloorToInt(u), bottom = Mathf.FloorToInt(v);
            float fu = u - left, fv = v - bottom;
            int top = Mathf.Min(bottom + 1, milkyHeight - 1);

            float Sample(int column, int row) => milkyWay[row * milkyWidth + (int)Mathf.Repeat(column, milkyWidth)];
            return Mathf.Lerp(Mathf.Lerp(Sample(left, bottom), Sample(left + 1, bottom), fu), Mathf.Lerp(Sample(left, top), Sample(left + 1, top), fu), fv);
        }

        /// <summary>
        /// Built once: a single-channel, half-float linear texture that repeats in right ascension
        /// and clamps at the poles, as MilkyWayAt does. Apply frees the CPU pixels, and the method
        /// returns null when the grid failed to load.
        /// </summary>
        public static Texture2D MilkyWayTexture()
        {
            if (milkyTexture != null) return milkyTexture;
            if (!LoadMilkyWay()) return null;
            milkyTexture = new Texture2D(milkyWidth, milkyHeight, TextureFormat.RHalf, false, true)
            {
                name = "Milky Way",
                filterMode = FilterMode.Bilinear,
                wrapModeU = TextureWrapMode.Repeat,
                wrapModeV = TextureWrapMode.Clamp
            };
            Color[] pixels = new Color[milkyWay.Length];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(milkyWay[i], 0, 0, 1);
            milkyTexture.SetPixels(pixels);
            milkyTexture.Apply(false, true);
            return milkyTexture;
        }
    }
}
