/*
 * Applies a pixel shader to whatever element uses this effect; the shader is loaded once from the
 * application's Smoke.ps resource and shared by every instance. Time and Intensity are dependency
 * properties wired to shader constant registers 0 and 1, so setting or animating them updates the
 * shader. The constructor pushes their defaults, 0 and 1, so the shader starts with defined
 * values.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

namespace SelnoFen
{
    public class SmokeEffect : ShaderEffect
    {
        private static readonly PixelShader Shader = new PixelShader
        {
            UriSource = new Uri("pack://application:,,,/Shaders/Smoke.ps")
        };

        public SmokeEffect()
        {
            PixelShader = Shader;
            UpdateShaderValue(TimeProperty);
            UpdateShaderValue(IntensityProperty);
        }

        public double Time
        {
            get { return (double)GetValue(TimeProperty); }
            set { SetValue(TimeProperty, value); }
        }

        public double Intensity
        {
            get { return (double)GetValue(IntensityProperty); }
            set { SetValue(IntensityProperty, value); }
        }

        public static readonly DependencyProperty TimeProperty =
            DependencyProperty.Register("Time", typeof(double), typeof(SmokeEffect),
                new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty IntensityProperty =
            DependencyProperty.Register("Intensity", typeof(double), typeof(SmokeEffect),
                new UIPropertyMetadata(1.0, PixelShaderConstantCallback(1)));
    }
}
