/*
 * Draws a small animated robot as a WPF Canvas built from shapes, with an optional picture that
 * replaces the drawn parts. The constructor builds the shapes once and links them to shared
 * transforms and effects kept in fields. SetMood then only recolors those objects and replaces
 * their animations, and does nothing when the mood is unchanged. SetFace switches between the
 * picture and the drawn parts, then applies the current mood again so the glow colors match.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace MiroZa
{
    /// <summary>The agent's drawn robot - shown when no face picture is set.</summary>
    internal class Robot : Canvas
    {
        /// <summary>
        /// The shapes and effects that SetMood recolors each time the mood changes are kept here.
        /// </summary>
        private readonly Ellipse ball, eyeL, eyeR, chest;
        private readonly DropShadowEffect ballGlow, eyeGlow;
        private readonly System.Windows.Shapes.Path mouth;
        /// <summary>
        /// bob moves the whole body canvas, including the face picture. The floor shadow sits
        /// outside it and only stretches through shadowScale.
        /// </summary>
        private readonly TranslateTransform bob = new TranslateTransform();
        private readonly TranslateTransform look = new TranslateTransform();
        private readonly ScaleTransform blinkL = new ScaleTransform(), blinkR = new ScaleTransform();
        private readonly ScaleTransform shadowScale = new ScaleTransform();
        private readonly RotateTransform armL = new RotateTransform(), armR = new RotateTransform();
        /// <summary>
        /// All the vector parts live in this container, so hiding it leaves only the face picture.
        /// </summary>
        private Canvas drawn;
        private readonly System.Windows.Controls.Image face;
        private readonly DropShadowEffect faceGlow;
        /// <summary>
        /// Starting with an empty value means the constructor's SetMood("idle") is not skipped by
        /// the equality check.
        /// </summary>
        private string mood = "";

        public Robot()
        {
            // The height of 84 covers the 76-unit body plus the shadow, which sits at y 76 and is
            // 7 units tall.
            Width = 72; Height = 84;
            var gray = new LinearGradientBrush(Color.FromRgb(244, 247, 253), Color.FromRgb(169, 182, 211), 90);
            var dark = new SolidColorBrush(Color.FromRgb(10, 16, 30));

            // the shadow on the floor
            var shadow = new Ellipse
            {
                Width = 40, Height = 7,
                Fill = new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)),
                RenderTransform = shadowScale,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // The shadow is added to the robot itself, not to body, so bob moves the body while
            // the shadow stays on the floor.
            Put(this, shadow, 16, 76);

            // every part of the pose moves together
            var body = new Canvas { Width = 72, Height = 76, RenderTransform = bob };
            Children.Add(body);

            // ANTENNA
            drawn = new Canvas { Width = 72, Height = 76 };
            body.Children.Add(drawn);
            // The antenna stalk (3 wide at x 34.5) and the ball (10 wide at x 31) are both centred
            // on x 36, half of the 72-unit width.
            Put(drawn, new Rectangle { Width = 3, Height = 10, Fill = gray, RadiusX = 1.5, RadiusY = 1.5 }, 34.5, 5);
            ballGlow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 14, Opacity = 1 };
            ball = new Ellipse { Width = 10, Height = 10, Effect = ballGlow };
            Put(drawn, ball, 31, 0);

            // ARMS
            foreach (var a in new[] { new { t = armL, x = 9.0 }, new { t = armR, x = 56.0 } })
            {
                // A pivot at 10% of the arm's height makes rotation swing the arm from its top
                // end, like a shoulder.
                Put(drawn, new Rectangle
                {
                    Width = 7, Height = 17,
                    RadiusX = 3.5, RadiusY = 3.5,
                    Fill = gray,
                    RenderTransform = a.t, RenderTransformOrigin = new Point(0.5, 0.1)
                }, a.x, 52);
            }

            // EARS - the two side bolts on the head
            Put(drawn, new Rectangle { Width = 6, Height = 14, RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(Color.FromRgb(110, 124, 156)) }, 5, 24);
            Put(drawn, new Rectangle { Width = 6, Height = 14, RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(Color.FromRgb(110, 124, 156)) }, 61, 24);

            // HEAD then VISOR - the dark visor sits on top of the head
            Put(drawn, new Border { Width = 56, Height = 40, CornerRadius = new CornerRadius(15), Background = gray, Effect = new DropShadowEffect { ShadowDepth = 2, BlurRadius = 8, Opacity = 0.45 } }, 8, 13);
            Put(drawn, new Border { Width = 44, Height = 26, CornerRadius = new CornerRadius(11), Background = dark }, 14, 20);

            // EYES + MOUTH
            eyeGlow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 10, Opacity = 0.9 };
            // The eyes and the mouth share the look transform and eyeGlow, so a glance moves the
            // mouth along with the eyes.
            var eyes = new Canvas { RenderTransform = look, Effect = eyeGlow };
            eyeL = new Ellipse { Width = 9, Height = 11, RenderTransform = blinkL, RenderTransformOrigin = new Point(.5, .5) };
            eyeR = new Ellipse { Width = 9, Height = 11, RenderTransform = blinkR, RenderTransformOrigin = new Point(.5, .5) };
            Put(eyes, eyeL, 22, 25);
            Put(eyes, eyeR, 41, 25);
            // A quadratic curve 10 units wide forms the smile; placed at x 31, it is centred on x
            // 36 like the antenna.
            mouth = new System.Windows.Shapes.Path { Data = Geometry.Parse("M0,0 Q5,4 10,0"), StrokeThickness = 2,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round };
            Put(eyes, mouth, 31, 39);
            drawn.Children.Add(eyes);

            // CHEST
            Put(drawn, new Border { Width = 36, Height = 22, CornerRadius = new CornerRadius(9), Background = gray }, 18, 52);
            Put(drawn, new Border { Width = 20, Height = 10, CornerRadius = new CornerRadius(5), Background = dark }, 26, 58);
            chest = new Ellipse { Width = 6, Height = 6, Effect = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 8, Opacity = 1 } };
            Put(drawn, chest, 33, 60);

            // THE FACE picture, when there is one - drawn over the vector body
            faceGlow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 18, Opacity = 0.75 };
            face = new System.Windows.Controls.Image
            {
                Width = 72, Height = 76, Stretch = System.Windows.Media.Stretch.Uniform,
                Visibility = Visibility.Collapsed, Effect = faceGlow
            };
            RenderOptions.SetBitmapScalingMode(face, System.Windows.Media.BitmapScalingMode.HighQuality);
            // The face goes into body, not drawn, so it still bobs and stays visible when drawn is
            // hidden.
            Put(body, face, 0, 0);

            SetMood("idle");
        }

        /// <summary>A picture to wear as the face, or null to go back to the drawn robot.</summary>
        public void SetFace(System.Windows.Media.ImageSource src)
        {
            if (face == null) return;
            face.Source = src;
            face.Visibility = src == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Hidden keeps the drawn parts in the tree, so taking the picture away only needs to
            // set them Visible again.
            drawn.Visibility = src == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            // Clearing mood first stops SetMood from returning early on an equal value; an empty
            // mood falls back to "idle".
            string m = mood; mood = ""; SetMood(m.Length == 0 ? "idle" : m); // sets the chest/eye glow to match
        }

        private static void Put(Panel parent, UIElement e, double x, double y)
        {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
            parent.Children.Add(e);
        }

        /// <summary>Moods: idle / busy / alert / off.</summary>
        public void SetMood(string m)
        {
            // Returning on the same mood keeps running animations from restarting and jumping back
            // to their first frame.
            if (m == mood) return;
            mood = m;
            // A null animation removes the running one; without that, old animations would keep
            // hiding the base values set below.
            bob.BeginAnimation(TranslateTransform.YProperty, null);
            look.BeginAnimation(TranslateTransform.XProperty, null);
            blinkL.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            blinkR.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            shadowScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            armL.BeginAnimation(RotateTransform.AngleProperty, null);
            armR.BeginAnimation(RotateTransform.AngleProperty, null);
            ball.BeginAnimation(UIElement.OpacityProperty, null);
            chest.BeginAnimation(UIElement.OpacityProperty, null);

            var eyeColor = Color.FromRgb(56, 225, 255);
            Color glowColor = eyeColor, ballColor = eyeColor;
            // Any mood that is not busy, alert or off, including "idle" or a misspelt name, takes
            // the last branch.
            if (m == "busy") glowColor = ballColor = Color.FromRgb(167, 139, 250);
            else if (m == "alert") { glowColor = Color.FromRgb(251, 191, 36); ballColor = Color.FromRgb(251, 191, 36); }
            else if (m == "off") { eyeColor = Color.FromRgb(75, 85, 106); glowColor = Color.FromRgb(239, 68, 68); ballColor = Color.FromRgb(75, 85, 106); }
            else { glowColor = Color.FromRgb(34, 197, 94); ballColor = eyeColor; }

            // The eyes and mouth use eyeColor, which "off" turns gray; the chest and face
            // glow use glowColor.
            eyeL.Fill = eyeR.Fill = new SolidColorBrush(eyeColor);
            mouth.Stroke = new SolidColorBrush(eyeColor);
            // In the "off" mood the eye and ball glows are turned off completely, while the chest
            // keeps its glow.
            eyeGlow.Color = eyeColor; eyeGlow.Opacity = m == "off" ? 0 : 0.9;
            ball.Fill = new SolidColorBrush(ballColor); ballGlow.Color = ballColor;
            ballGlow.Opacity = m == "off" ? 0 : 1;
            chest.Fill = new SolidColorBrush(glowColor);
            ((DropShadowEffect)chest.Effect).Color = glowColor;
            // In the "off" mood the face picture drops to 45% opacity and its glow to 25%, so a
            // worn face looks dimmed.
            if (face != null) { faceGlow.Color = glowColor; faceGlow.Opacity = m == "off" ? 0.25 : 0.75; face.Opacity = m == "off" ? 0.45 : 1; }

            if (m == "off")
            {
                // The "off" pose: eyes squashed to 18% height, a flat mouth, and bob, glance and
                // arms all back at rest. Only the chest keeps pulsing, and the return skips every
                // other animation.
                blinkL.ScaleY = blinkR.ScaleY = 0.18;
                mouth.Data = Geometry.Parse("M0,1 L10,1");
                bob.Y = 0; look.X = 0; armL.Angle = armR.Angle = 0;
                Loop(chest, UIElement.OpacityProperty, 1, 0.3, 1.2);
                return;
            }

            // Eyes open again at full height, which undoes the squash left by a previous "off"
            // mood.
            blinkL.ScaleY = blinkR.ScaleY = 1;
            // The alert mouth is two half-circle arcs of radius 3 that form a small circle centred
            // at (5,2): an open "o".
            mouth.Data = Geometry.Parse(m == "alert" ? "M2,2 a3,3 0 1 0 6,0 a3,3 0 1 0 -6,0" : "M0,0 Q5,4 10,0");

            bool busy = m == "busy";
            // Idle bob: 0 to -5 over 1.5 s, then back over 1.5 s. Busy uses a smaller, faster bob.
            // The shadow uses the same period, so it is narrowest when the robot is highest.
            Loop(bob, TranslateTransform.YProperty, 0, busy ? -3 : -5, busy ? 0.35 : 1.5);
            Loop(shadowScale, ScaleTransform.ScaleXProperty, 1, busy ? 0.92 : 0.80, busy ? 0.35 : 1.5);
            // The antenna ball pulses fastest when busy (0.25 s), medium on alert (0.45 s) and
            // slowest otherwise (1.2 s).
            Loop(ball, UIElement.OpacityProperty, 1, 0.3, busy ? 0.25 : m == "alert" ? 0.45 : 1.2);
            Loop(chest, UIElement.OpacityProperty, 1, 0.35, busy ? 0.3 : 1.0);

            // blink once at the end of each period
            var blink = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(busy ? 2.6 : 4.2), RepeatBehavior = RepeatBehavior.Forever };
            double period = blink.Duration.TimeSpan.TotalSeconds;
            blink.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(period - 0.25))));
            blink.KeyFrames.Add(new LinearDoubleKeyFrame(0.1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(period - 0.15))));
            blink.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(period - 0.05))));
            blinkL.BeginAnimation(ScaleTransform.ScaleYProperty, blink);
            blinkR.BeginAnimation(ScaleTransform.ScaleYProperty, blink);

            if (busy)
            {
                // When busy, the eyes sway ±3.5 every 0.55 s, and the arms swing ±18 degrees in
                // opposite directions, so they alternate.
                Loop(look, TranslateTransform.XProperty, -3.5, 3.5, 0.55);
                armL.Angle = 0; armR.Angle = 0;
                Loop(armL, RotateTransform.AngleProperty, 18, -18, 0.35);
                Loop(armR, RotateTransform.AngleProperty, -18, 18, 0.35);
            }
            else
            {
                // The 7 s glance: eyes centred until 2.2 s, left (-3.5) from 2.6 to 3.8 s, right
                // (+3.5) from 4.3 to 5.5 s, centred again by 6 s and held until the cycle repeats.
                var glance = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7), RepeatBehavior = RepeatBehavior.Forever };
                double[][] stops = {
                    new[]{0, 0.0}, new[]{2.2, 0.0}, new[]{2.6,-3.5}, new[]{3.8,-3.5},
                    new[]{4.3, 3.5}, new[]{5.5, 3.5}, new[]{6, 0.0}
                };
                foreach (var s in stops)
                    glance.KeyFrames.Add(new EasingDoubleKeyFrame(s[1], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(s[0])), new SineEase()));
                look.BeginAnimation(TranslateTransform.XProperty, glance);

                // At rest the arms tilt 8 degrees outward; on alert the right arm waves between
                // -10 and -150 degrees every 0.4 s.
                armL.Angle = 8; armR.Angle = -8;
                if (m == "alert") Loop(armR, RotateTransform.AngleProperty, -10, -150, 0.4);
            }
        }

        /// <summary>
        /// Runs one property from "from" to "to" in the given seconds and back again, forever, so
        /// one full cycle takes twice the given time. It replaces any animation already on that
        /// property.
        /// </summary>
        private static void Loop(System.Windows.Media.Animation.IAnimatable target,
            System.Windows.DependencyProperty p, double from, double to, double seconds)
        {
            target.BeginAnimation(p, new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        }
    }
}
