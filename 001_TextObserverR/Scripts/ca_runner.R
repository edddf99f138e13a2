# Correspondence analysis of a lexical table (package ca), principal coordinates.
# Usage: Rscript ca_runner.R <input.tab> <out.json>
# Input: UTF-8 (BOM allowed), tab-separated; header = label cell + column names; rows = signature + counts.
# Output: JSON read by RScriptAnalysisService (no NaN/Inf; vectors stay arrays). Prints nothing on stdout.
args <- commandArgs(trailingOnly = TRUE)
if (length(args) < 2) { message("usage: ca_runner.R <input> <out.json>"); quit(status = 2) }
suppressPackageStartupMessages(library(ca))

esc <- function(x) {
  x <- gsub("\\", "\\\\", x, fixed = TRUE, useBytes = TRUE)
  x <- gsub("\"", "\\\"", x, fixed = TRUE, useBytes = TRUE)
  gsub("[\001-\037]", " ", x, useBytes = TRUE)
}
jstr <- function(x) if (length(x) == 0) "[]" else paste0("[", paste0("\"", esc(x), "\"", collapse = ","), "]")
jnum <- function(x) { x <- as.numeric(x); x[!is.finite(x)] <- 0; paste0("[", paste(sprintf("%.15g", x), collapse = ","), "]") }
jmat <- function(m) paste0("[", paste(vapply(seq_len(nrow(m)), function(i) jnum(m[i, ]), ""), collapse = ","), "]")

lines <- readLines(args[1], encoding = "UTF-8", warn = FALSE)
lines <- sub("\r$", "", sub("^\xef\xbb\xbf", "", lines, useBytes = TRUE), useBytes = TRUE)
lines <- lines[nzchar(lines)]
split <- function(l) head(strsplit(paste0(l, "\tx"), "\t", fixed = TRUE)[[1]], -1)
header <- split(lines[1])
cols <- header[-1]
cells <- lapply(lines[-1], split)
labels <- vapply(cells, `[`, "", 1)
counts <- t(vapply(cells, function(r) { v <- suppressWarnings(as.numeric(r[2:(length(cols) + 1)])); v[is.na(v)] <- 0; v }, numeric(length(cols))))
if (length(cols) == 1) counts <- t(counts)
mat <- matrix(counts, nrow = length(labels), dimnames = list(NULL, NULL))
keepR <- rowSums(mat) > 0; keepC <- colSums(mat) > 0
mat <- mat[keepR, keepC, drop = FALSE]; labels <- labels[keepR]; cols <- cols[keepC]
if (nrow(mat) < 3 || ncol(mat) < 3) {
  message(sprintf("CA_TOO_SMALL: table too small for CA (%d x %d after removing empty rows/columns)", nrow(mat), ncol(mat)))
  quit(status = 1)
}
res <- tryCatch(ca(mat), error = function(e) { message("CA_COMPUTE_FAILED: ", conditionMessage(e)); quit(status = 1) })
nd <- ncol(res$rowcoord)
sv <- res$sv[seq_len(nd)]
rowP <- sweep(res$rowcoord, 2, sv, `*`)
colP <- sweep(res$colcoord, 2, sv, `*`)

json <- paste0("{",
  "\"singularValues\":", jnum(res$sv), ",",
  "\"rowCoordinates\":", jmat(rowP), ",",
  "\"columnCoordinates\":", jmat(colP), ",",
  "\"rowLabels\":", jstr(labels), ",",
  "\"columnLabels\":", jstr(cols), ",",
  "\"rowMass\":", jnum(res$rowmass), ",",
  "\"rowDistance\":", jnum(res$rowdist), ",",
  "\"rowInertia\":", jnum(res$rowinertia), ",",
  "\"columnMass\":", jnum(res$colmass), ",",
  "\"columnDistance\":", jnum(res$coldist), ",",
  "\"columnInertia\":", jnum(res$colinertia), ",",
  "\"rowTotals\":", jnum(rowSums(mat)), ",",
  "\"columnTotals\":", jnum(colSums(mat)), "}")
writeBin(charToRaw(json), args[2])
