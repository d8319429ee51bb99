/*
 * Builds an A4 invoice PDF in memory with QuestPDF and returns its bytes, using an invoice, an
 * optional patient and the practitioner's settings. GenerateFacturePdfAsync first derives every
 * display value: the service label, the patient name, the payment text, a validated primary colour
 * and its pale tint from LightenHex. Only then does it describe the layout, so the layout lambdas
 * read locals that are already checked. The layout has a footer with payment and tax wording, and
 * a content column. That column holds the issuer and recipient blocks, the invoice reference, an
 * optional paid stamp, a one-row service table, the total and an optional signature image.
 */
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Jalrarix.Services.Document;

public class PdfService : IPdfService
{
    private readonly ILogger<PdfService> _logger;

    public PdfService(ILogger<PdfService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The PDF is rendered synchronously on the caller's thread, and the finished bytes are
    /// returned in an already completed task. A null patient still yields a document, with a
    /// placeholder name and no address line.
    /// </summary>
    public Task<byte[]> GenerateFacturePdfAsync(
        Jalrarix.Models.Domain.Facture facture,
        Jalrarix.Models.Domain.Patient? patient,
        Jalrarix.Models.Domain.PractitionerSettings practitioner)
    {
        _logger.LogInformation("Génération du PDF pour la facture {InvoiceNumber}", facture.InvoiceNumber);

        // Conversion type de rendez-vous → libellé
        var typeLabel = facture.AppointmentType switch
        {
            (int)AppointmentType.Bilan => "Bilan ergothérapique",
            (int)AppointmentType.Suivi => "Séance de suivi",
            (int)AppointmentType.Consultation => "Consultation",
            (int)AppointmentType.Autre => "Prestation",
            _ => "Prestation"
        };

        // Nom complet du patient
        var patientFullName = patient != null
            ? $"{patient.LastName.ToUpper()} {patient.FirstName}"
            : "Patient non renseigné";

        // An empty list of accepted methods falls back to a fixed two-method text, so the footer
        // line never ends on an empty list.
        var paymentMethods = practitioner.AcceptedPaymentMethods.Any()
            ? string.Join(", ", practitioner.AcceptedPaymentMethods)
            : "Chèque, Virement";

        // ✅ Validation et calcul de la couleur avant génération
        var primary = practitioner.PdfPrimaryColor?.Length == 7 
            && practitioner.PdfPrimaryColor.StartsWith('#') 
            && practitioner.PdfPrimaryColor.Skip(1).All(Uri.IsHexDigit)
            ? practitioner.PdfPrimaryColor 
            : "#1565C0";

        // The pale tint is used for the separator lines, the beneficiary band and the total box.
        // Only a colour that passed the check above reaches LightenHex, which needs '#' followed
        // by exactly six hex digits. A null, short or non-hex setting has already become the
        // default blue, for example "#1565C0", which gives "#DBE7F5".
        var primaryLight = LightenHex(primary);

        // Nom du praticien suivi de la mention E.I.
        var practitionerDisplayName = !string.IsNullOrWhiteSpace(practitioner.PractitionerName)
            ? $"{practitioner.PractitionerName} E.I."
            : string.Empty;


        // Only whether the IBAN and the signature path are set is logged, as booleans; their
        // values are not written.
        _logger.LogInformation(
            "Couleur PDF : {Primary} | IBAN : {HasIban} | Signature : {HasSignature}",
            primary,
            !string.IsNullOrWhiteSpace(practitioner.Iban),
            !string.IsNullOrWhiteSpace(practitioner.SignatureImagePath));

        // GeneratePdf renders the composed description to a byte array held in memory; no file is
        // written.
        var pdfBytes = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // A 2 cm margin on every side leaves 17 × 25.7 cm of the A4 sheet for the footer
                // and the content.
                page.Margin(2, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));

                // Pied de page avec mentions légales obligatoires
                page.Footer().Column(footer =>
                {
                    footer.Item().PaddingTop(8).LineHorizontal(1).LineColor(primaryLight);

                    // The IBAN is added to the same footer line, after a few spaces, only when it
                    // is set.
                    var legalText = $"Règlement accepté par : {paymentMethods}";
                    if (!string.IsNullOrWhiteSpace(practitioner.Iban))
                        legalText += $"     IBAN : {practitioner.Iban}";

                    footer.Item().Text(legalText).FontSize(9).Italic();

                    // This tax line is printed whatever the practitioner settings contain.
                    footer.Item().Text("TVA non applicable, article 293B du CGI")
                        .FontSize(8).Italic().FontColor("#6B7280");
                });

                page.Content().Column(col =>
                {
                    col.Spacing(12);

                    // ── Bloc émetteur + bloc destinataire ─────────────────
                    col.Item().Row(row =>
                    {
                        // Émetteur
                        row.RelativeItem().Background(primary).Padding(10).Column(inner =>
                        {
                            // ✅ Ligne nom affichée seulement si renseignée
                            if (!string.IsNullOrWhiteSpace(practitionerDisplayName))
                                inner.Item().Text(practitionerDisplayName).FontColor(Colors.White).Bold().FontSize(13);
                            if (!string.IsNullOrWhiteSpace(practitioner.Address))
                                inner.Item().Text(practitioner.Address).FontColor(Colors.White).FontSize(10);
                            // Postal code and city share one line. Trim removes the stray space
                            // when only one of them is set, so a city of "Lyon" alone prints
                            // "Lyon" and not " Lyon".
                            if (!string.IsNullOrWhiteSpace(practitioner.PostalCode) || !string.IsNullOrWhiteSpace(practitioner.City))
                                inner.Item().Text($"{practitioner.PostalCode} {practitioner.City}".Trim()).FontColor(Colors.White).FontSize(10);
                            if (!string.IsNullOrWhiteSpace(practitioner.Phone))
                                inner.Item().Text("Tél : " + practitioner.Phone).FontColor(Colors.White).FontSize(10);
                            if (!string.IsNullOrWhiteSpace(practitioner.PractitionerEmail))
                                inner.Item().Text("Email : " + practitioner.PractitionerEmail).FontColor(Colors.White).FontSize(10);
                            if (!string.IsNullOrWhiteSpace(practitioner.AdeliNumber))
                                inner.Item().Text("N° ADELI : " + practitioner.AdeliNumber).FontColor(Colors.White).FontSize(9).Italic();
                            if (!string.IsNullOrWhiteSpace(practitioner.Siret))
                                inner.Item().Text("SIRET : " + practitioner.Siret).FontColor(Colors.White).FontSize(9).Italic();
                        });

                        // The recipient block is fixed at 220 points wide; the issuer block, a
                        // relative item, takes the rest of the row.
                        row.ConstantItem(220).Padding(10).Column(right =>
                        {
                            right.Item().AlignLeft().Text(patientFullName).FontSize(11).Bold();
                            // With no patient, patient?.Address is null, which IsNullOrWhiteSpace
                            // treats as blank, so the address line is skipped instead of throwing.
                            if (!string.IsNullOrWhiteSpace(patient?.Address))
                                right.Item().AlignLeft().Text(patient.Address).FontSize(10);
                        });
                    });

                    // ── Numéro + date facture ─────────────────────────────
                    col.Item().AlignRight().Column(invRef =>
                    {
                        invRef.Item()
                            .AlignRight()
                            .Text(facture.InvoiceNumber)
                            .FontSize(14).Bold().FontColor(primary);
                        // ToLocalTime converts a UTC value to the machine's time zone before
                        // formatting. A value of Local kind is left unchanged, and one of
                        // Unspecified kind is treated as UTC; the session date in the table goes
                        // through the same conversion.
                        invRef.Item().AlignRight().Text($"Le {facture.GeneratedAt.ToLocalTime():dd/MM/yyyy}").FontSize(10);
                    });

                    col.Item().PaddingVertical(4).LineHorizontal(1).LineColor(primaryLight);

                    // ── Bénéficiaire ──────────────────────────────────────
                    col.Item().Background(primaryLight).Padding(8).Text(text =>
                    {
                        text.Span("Bénéficiaire : ").FontSize(10).Bold();
                        text.Span(patientFullName).FontSize(11).Bold();
                    });

                    // ── Tampon ACQUITTÉ ───────────────────────────────────
                    if (facture.Status == FactureStatus.Paid)
                    {
                        // The stamp is drawn only for paid invoices, between the beneficiary band
                        // and the table. Its method line and its date line each appear only when
                        // their data is present.
                        col.Item()
                            .AlignRight()
                            .Border(2).BorderColor(primary)
                            .PaddingVertical(6).PaddingHorizontal(12)
                            .Column(stamp =>
                            {
                                stamp.Item()
                                    .AlignCenter()
                                    .Text("✓ ACQUITTÉE")
                                    .FontSize(14).Bold().FontColor(primary);

                                if (!string.IsNullOrWhiteSpace(facture.PaymentMethod))
                                {
                                    var methodText = facture.PaymentMethod;
                                    // The reference is added only inside the method branch, so a
                                    // reference without a payment method is never printed.
                                    if (!string.IsNullOrWhiteSpace(facture.PaymentReference))
                                        methodText += $" — réf. {facture.PaymentReference}";

                                    stamp.Item()
                                        .AlignCenter()
                                        .Text($"Réglé par {methodText}")
                                        .FontSize(10).FontColor(primary);
                                }

                                if (facture.PaidAt.HasValue)
                                    stamp.Item()
                                        .AlignCenter()
                                        .Text($"Le {facture.PaidAt.Value.ToLocalTime():dd/MM/yyyy}")
                                        .FontSize(9).FontColor(primary);
                            });
                    }

                    // ── Tableau de la prestation ──────────────────────────
                    col.Item().Table(table =>
                    {
                        // The relative widths 2:3:2 give the columns 2/7, 3/7 and 2/7 of the
                        // available width.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(2);
                            cols.RelativeColumn(3);
                            cols.RelativeColumn(2);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Background(primary)
                                .Padding(6).Text("Date de séance").FontColor(Colors.White).Bold();
                            header.Cell().Background(primary)
                                .Padding(6).Text("Prestation").FontColor(Colors.White).Bold();
                            header.Cell().Background(primary)
                                .Padding(6).AlignRight().Text("Montant").FontColor(Colors.White).Bold();
                        });

                        // Conversion en heure locale avant affichage
                        table.Cell().Padding(6).Text(facture.AppointmentDate.ToLocalTime().ToString("dd/MM/yyyy"));
                        table.Cell().Padding(6).Text(typeLabel);
                        // The "C" format uses the current culture's currency symbol and layout.
                        // The invoice has a single line, so the TOTAL box below repeats this same
                        // amount.
                        table.Cell().Padding(6).AlignRight().Text($"{facture.Amount:C}").Bold();
                    });

                    // ── Ligne TOTAL ───────────────────────────────────────
                    col.Item().AlignRight().Row(row =>
                    {
                        // The box is fixed at 200 points and aligned right. After 8 points of
                        // padding on each side, 184 points remain: the 80-point amount cell takes
                        // its share and the "TOTAL" label gets the other 104.
                        row.ConstantItem(200).Background(primaryLight).Padding(8).Row(inner =>
                        {
                            inner.RelativeItem().Text("TOTAL").Bold().FontSize(12);
                            inner.ConstantItem(80).AlignRight().Text($"{facture.Amount:C}")
                                .Bold().FontSize(12).FontColor(primary);
                        });
                    });

                    // This empty item adds 40 points of blank space, on top of the 12-point column
                    // spacing, before the signature.
                    col.Item().PaddingVertical(20);

                    // ── Signature praticien ───────────────────────────────
                    if (!string.IsNullOrWhiteSpace(practitioner.SignatureImagePath)
                        && File.Exists(practitioner.SignatureImagePath))
                    {
                        // If the file exists but cannot be read, the exception is caught before
                        // either item is added. The invoice is then produced without the image and
                        // without its caption, and only a warning is logged.
                        try
                        {
                            var imageBytes = File.ReadAllBytes(practitioner.SignatureImagePath);
                            // FitArea scales the image to fit the 150 × 80 box and keeps its
                            // proportions.
                            col.Item().AlignRight().Width(150).Height(80)
                                .Image(imageBytes).FitArea();
                            col.Item().AlignRight()
                                .Text("Signature du praticien")
                                .FontSize(8).FontColor("#6B7280");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Impossible de charger l'image de signature : {Path}",
                                practitioner.SignatureImagePath);
                        }
                    }
                });
            });
        }).GeneratePdf();

        _logger.LogInformation(
            "PDF généré : {Size} octets pour la facture {InvoiceNumber}",
            pdfBytes.Length, facture.InvoiceNumber);

        return Task.FromResult(pdfBytes);
    }

    /// <summary>
    /// Moves each RGB channel toward white by factor, as a fraction of its remaining distance to
    /// 255, and truncates the result. For #1565C0 with 0.85: red 21 + 234 × 0.85 = 219.9 → 219
    /// (DB), green 101 + 154 × 0.85 = 231.9 → 231 (E7), blue 192 + 63 × 0.85 = 245.55 → 245 (F5),
    /// giving #DBE7F5. A factor of 0 returns the same colour in upper case, and a factor of 1
    /// returns white.
    /// </summary>
    private static string LightenHex(string hex, double factor = 0.85)
    {
        hex = hex.TrimStart('#');
        int r = (int)(Convert.ToInt32(hex[..2], 16) + (255 - Convert.ToInt32(hex[..2], 16)) * factor);
        int g = (int)(Convert.ToInt32(hex[2..4], 16) + (255 - Convert.ToInt32(hex[2..4], 16)) * factor);
        int b = (int)(Convert.ToInt32(hex[4..6], 16) + (255 - Convert.ToInt32(hex[4..6], 16)) * factor);
        // X2 pads each channel to two upper-case digits, so small values keep the six-digit form.
        return $"#{r:X2}{g:X2}{b:X2}";
    }
}
