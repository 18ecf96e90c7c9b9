/*
 * Ring buffer of headings that recomputes a circular mean of its stored headings after the hiding
 * indexer setter, Add, AddToLastPosition and Resize, and resets the mean to 0 on Clear. Because
 * these members hide rather than override, calls made through a CircularBuffer<ArcDegree>
 * reference skip the recalculation.
 */
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Extensions
{
    public class HeadingBuffer : CircularBuffer<ArcDegree>
    {
        public HeadingBuffer(int size) : base(size)
        {
        }

        public float AverageHeading { get; private set; }

        public new ArcDegree this[int index]
        {
            get => base[index];
            set
            {
                base[index] = value;
                AverageHeading = this.CalculateAverageHeading(ToArray());
            }
        }

        public new void AddToLastPosition(ArcDegree heading)
        {
            base.AddToLastPosition(heading);
            // The mean is taken over the stored headings only, not the unfilled slots before the
            // buffer is full.
            AverageHeading = this.CalculateAverageHeading(ToArray());
        }

        public new void Add(ArcDegree heading)
        {
            base.Add(heading);
            AverageHeading = this.CalculateAverageHeading(ToArray());
        }

        public new void Resize(int size)
        {
            base.Resize(size);
            AverageHeading = this.CalculateAverageHeading(ToArray());
        }

        public new void Clear()
        {
            AverageHeading = 0;
            base.Clear();
        }

        /// <summary>
        /// Averages unit vectors instead of raw degrees, so 350 and 10 give sines summing to 0 and
        /// a mean of 0 rather than 180; an empty array divides by a zero length and yields NaN.
        /// </summary>
        public float CalculateAverageHeading(ArcDegree[] headings)
        {
            double x = 0.0;
            double y = 0.0;

            foreach (ArcDegree angle in headings)
            {
                double angleRad = Conversion.ToRadian(angle).Value;
                x += Math.Sin(angleRad);
                y += Math.Cos(angleRad);
            }

            // Sine is the x term and cosine the y term, so Atan2 measures from the y axis. For
            // example, a heading of 90 alone gives atan2(1, 0), which is 90 again.
            double xMedio = x / headings.Length;
            double yMedio = y / headings.Length;

            // Calcular o ângulo médio em radianos
            double anguloMedioRad = Math.Atan2(xMedio, yMedio);

            // Converter o ângulo médio para graus
            double anguloMedioGraus = anguloMedioRad * 180.0 / Math.PI;

            // Ajustar o ângulo para que esteja no intervalo [0, 360)
            return (float)((anguloMedioGraus + 360.0) % 360.0);
        }
    }
}
