<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the cluster's indexing status into AML: one IndexingStatus item with a property per value. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" />
  <xsl:template match="/response">
    <Result>
      <Item type="IndexingStatus">
        <xsl:for-each select="lst[@name='status']/*">
          <xsl:element name="{@name}"><xsl:value-of select="." /></xsl:element>
        </xsl:for-each>
      </Item>
    </Result>
  </xsl:template>
</xsl:stylesheet>
